/*
 * Checks the LispTools helpers that turn a script call's ResultBuffer into TypedValue items and
 * read one of them as text. Written captures everything printed to Console.Out while an action
 * runs, and restores the original writer even if the action throws. The tests expect success to
 * print nothing. On failure they expect false, a null out value and a message that starts on a new
 * line.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using DwgIndxCoreMgd;
using Xunit;

namespace Tests
{
    /// <summary>The argument checks of functions the host calls from its script language.</summary>
    public class LispToolsTests
    {
        /// <summary>
        /// The helpers take an Editor to report through. The active document's editor is used, and
        /// a drawing is added when none is open.
        /// </summary>
        private static Editor Editor => (Application.DocumentManager.MdiActiveDocument ?? Application.DocumentManager.Add("Drawing1.dwg")).Editor;

        private static string Written(Action action)
        {
            var original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { action(); } finally { Console.SetOut(original); }
            return output.ToString();
        }

        [Fact]
        public void GoodArgumentsAreReturnedAndReadAsText()
        {
            // Three arguments against a minimum of two: the extra one is accepted and all three
            // are returned. Index 2 is the third value, A-101.
            var args = new ResultBuffer(new TypedValue((int)LispDataType.Text, "floor plan"), new TypedValue((int)LispDataType.Int16, (short)3), new TypedValue((int)LispDataType.Text, "A-101"));
            TypedValue[] values = null;
            string text = null;
            bool ok = false, isText = false;

            string written = Written(() =>
            {
                ok = LispTools.GetTypedValuesFromResultBuffers(out values, args, 2, Editor);
                isText = LispTools.GetTypedValueText(out text, values, 2, Editor);
            });

            Assert.True(ok);
            Assert.Equal(3, values.Length);
            Assert.True(isText);
            Assert.Equal("A-101", text);
            Assert.Equal("", written);
        }

        [Fact]
        public void MissingOrTooFewArgumentsFailWithAMessage()
        {
            TypedValue[] values = null;
            bool ok = true;

            // A null buffer gets its own message, separate from the count check.
            string written = Written(() => ok = LispTools.GetTypedValuesFromResultBuffers(out values, null, 1, Editor));
            Assert.False(ok);
            Assert.Null(values);
            Assert.Equal("\n; error: no arguments specified", written);

            // One argument where two are required; the message names the expected count.
            written = Written(() => ok = LispTools.GetTypedValuesFromResultBuffers(out values, new ResultBuffer(new TypedValue((int)LispDataType.Text, "x")), 2, Editor));
            Assert.False(ok);
            Assert.Null(values);
            Assert.Equal("\n; error: too few arguments, expected 2", written);
        }

        [Fact]
        public void NonTextArgumentFailsWithItsZeroBasedIndex()
        {
            var values = new[] { new TypedValue((int)LispDataType.Text, "x"), new TypedValue((int)LispDataType.Int16, (short)7) };
            string text = "unchanged";
            bool ok = true;

            // Index 1 picks the Int16 value 7, and the message shows that zero-based index as #1.
            // The out text becomes null even though it held a value before.
            string written = Written(() => ok = LispTools.GetTypedValueText(out text, values, 1, Editor));

            Assert.False(ok);
            Assert.Null(text);
            Assert.Equal("\n; error: #1: expected string/text argument", written);
        }
    }
}
