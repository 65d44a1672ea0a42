using System;
using System.Text;
using System.IO;
using System.Diagnostics;

namespace Autodesk.AutoCAD.AcSeamless
{
    /// <summary>
    /// Simple logger that writes log messages to the Output window in Visual Studio as per usual
    /// or collects them so a log file of all activity can be created. The log file is useful for auto deployments to debug issues on customer
    /// machines.
    /// </summary>
    static class Logger
    {
        /// <summary>
        /// When null, messages go to Debug output. When set, they are collected here for DumpLog.
        /// </summary>
        public static StringBuilder StringBuilderInst { get; set; }

        /// <summary>
        /// How much detail a message is; the level is the message's indent, so detail sits deeper.
        /// </summary>
        public enum LOGLEVEL
        {
            LOGERROR,
            LOGWARNING,
            LOGINFO,
            LOGDEBUG,
            LOGTRACE,
        }

        public static void Log(LOGLEVEL level, string s) => Log((int)level, s);

        public static void LogAndAssert(LOGLEVEL level, string s) => LogAndAssert((int)level, s);

        public static void Log(int indentLevel, string s)
        {
			if (StringBuilderInst == null)
			{
				// Debug.IndentLevel is shared global state, so it is restored after each write.
				int originalIndent = System.Diagnostics.Debug.IndentLevel;
				Debug.IndentLevel = indentLevel;
				Debug.WriteLine(s);
				Debug.IndentLevel = originalIndent;
			}
			else
			{
				// Each indent level adds one tab character.
				StringBuilderInst.AppendLine(new String('\t', indentLevel) + s);
			}
		}

        public static void Log(int indentLevel, string format, params object[] args)
        {
			if (StringBuilderInst == null)
			{
				int originalIndent = System.Diagnostics.Debug.IndentLevel;
				Debug.IndentLevel = indentLevel;
				Debug.WriteLine(string.Format(format, args));
				Debug.IndentLevel = originalIndent;
			}
			else
			{
				StringBuilderInst.AppendLine(new String('\t', indentLevel) + string.Format(format, args));
			}
		}

		public static void LogAndAssert(int indentLevel, string s)
        {
            Log(indentLevel, s);
        }

        /// <summary>
        /// On exit, gather the entire round of errors into a single file so the user/developer does not have to write it down.
        /// </summary>
        public static void DumpLog(string filePath)
        {
            try
            {
                //Use the given path, or a file in the temp folder
                string newPath = filePath;
				if (filePath == null)
					newPath = Path.Combine(Path.GetTempPath(), string.Format("SeamlessMerge_{0}.log", System.DateTime.Now.Ticks.ToString()));
                
				File.WriteAllText(newPath, StringBuilderInst == null ? "No log history - Can mean no merge occurred." : StringBuilderInst.ToString());
            }
            catch (Exception)
            {
                //Not a write able folder..
            }
        }
    }
}
