/*
 * Checks arguments passed from AutoLISP as a ResultBuffer. One method turns the buffer into a
 * TypedValue array and checks a minimum count; the other reads one element of that array as text.
 * Both print an error to the editor only when one is given, and both return false with a null out
 * value on failure.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System;

namespace DwgIndxCoreMgd
{
    internal static class LispTools
    {
        public static bool GetTypedValuesFromResultBuffers(out TypedValue[] tvArgsOut, ResultBuffer rbArgs, uint expectedCount, Editor ed)
        {
            bool returnValue = false;
            tvArgsOut = null;

            // Returns before AsArray is called, so a null buffer fails without an exception.
            if (rbArgs == null)
            {
                if (ed != null)
                    ed.WriteMessage("\n; error: no arguments specified");
                return returnValue;
            }

            TypedValue[] tvArgsTemp = rbArgs.AsArray();

            // Only a minimum is checked: with expectedCount 2, three values still pass.
            if (tvArgsTemp.Length < expectedCount)
            {
                if (ed != null)
                {
                    string textError = string.Format("\n; error: too few arguments, expected {0}", expectedCount);
                    ed.WriteMessage(textError);
                }
                return returnValue;
            }

            tvArgsOut = tvArgsTemp;
            returnValue = true;

            return returnValue;
        }

        public static bool GetTypedValueText(out string textOut, TypedValue[] tvIn, uint index, Editor ed)
        {
            textOut = null;
            // Index must be below tvIn.Length; a prior count check with a larger expectedCount
            // ensures this.
            TypedValue tvCurrent = tvIn[(int)index];

            // Only values of the LispDataType.Text type pass; other types are rejected, not
            // converted.
            if (tvCurrent.TypeCode != (int)LispDataType.Text)
            {
                if (ed != null)
                {
                    string textError = string.Format("\n; error: #{0}: expected string/text argument", index);
                    ed.WriteMessage(textError);
                }
                return false;
            }

            textOut = tvCurrent.Value.ToString();
            return true;
        }
    }
}
