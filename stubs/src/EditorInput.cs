// Stand-in for the host's editor (the host is the CAD program that loads the plug-ins): the command
// line is the console. Only the members that the parts call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK,
        None,
        Cancel,
        Error,
    }

    public class PromptResult
    {
        public PromptStatus Status { get; }
        public string StringResult { get; }

        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }
    }

    public class Keyword
    {
        public string GlobalName { get; }
        public string LocalName { get; }

        internal Keyword(string globalName, string localName)
        {
            GlobalName = globalName;
            LocalName = localName;
        }
    }

    public class KeywordCollection : List<Keyword>
    {
        /// <summary>The global name of the keyword taken on an empty answer.</summary>
        public string Default { get; set; }

        public void Add(string globalName, string localName) => Add(new Keyword(globalName, localName));
    }

    public class PromptKeywordOptions
    {
        public string Message { get; }
        public bool AllowNone { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();

        public PromptKeywordOptions(string message)
        {
            Message = message;
        }
    }

    /// <summary>Prompts on the console and prints messages there.</summary>
    public class Editor
    {
        public void WriteMessage(string message) => Console.Write(message);

        /// <summary>An empty answer or the end of input is None.</summary>
        public PromptResult GetString(string prompt)
        {
            Console.Write(prompt);
            string answer = Console.ReadLine();
            return string.IsNullOrEmpty(answer) ? new PromptResult(PromptStatus.None, answer) : new PromptResult(PromptStatus.OK, answer);
        }

        /// <summary>
        /// A keyword is typed by its local or global name and answered with its global name; an
        /// empty answer takes the default where AllowNone is set; anything else asks again, and the
        /// end of input cancels.
        /// </summary>
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            string choices = string.Join("/", options.Keywords.Select(k => k.LocalName));
            while (true)
            {
                Console.Write(options.Keywords.Default == null ? $"{options.Message} [{choices}]: " : $"{options.Message} [{choices}] <{options.Keywords.Default}>: ");
                string answer = Console.ReadLine();
                if (answer == null)
                    return new PromptResult(PromptStatus.Cancel, null);
                answer = answer.Trim();
                if (answer.Length == 0 && options.AllowNone)
                    return options.Keywords.Default == null ? new PromptResult(PromptStatus.None, "") : new PromptResult(PromptStatus.OK, options.Keywords.Default);
                Keyword keyword = options.Keywords.FirstOrDefault(k => string.Equals(k.LocalName, answer, StringComparison.OrdinalIgnoreCase) || string.Equals(k.GlobalName, answer, StringComparison.OrdinalIgnoreCase));
                if (keyword != null)
                    return new PromptResult(PromptStatus.OK, keyword.GlobalName);
                Console.WriteLine("Invalid option keyword.");
            }
        }
    }
}
