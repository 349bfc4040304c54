// A replacement written for this project: the outside logging library cannot be had.
namespace Melmevo.Utilities
{
    using System;
    using System.Collections;
    using System.Text;

    /// <summary>
    /// Turns an exception into log text: type, message, the entries of its Data, stack trace, and the
    /// same for every inner exception (each level indented one step further).
    /// </summary>
    public class ExceptionSerialization
    {
        public virtual string Serialize(Exception exception)
        {
            var text = new StringBuilder();
            var depth = 0;
            for (var ex = exception; ex != null; ex = ex.InnerException, depth++)
            {
                var indent = new string(' ', depth * 2);
                text.Append(indent).Append(depth == 0 ? string.Empty : "Inner: ")
                    .Append(ex.GetType().FullName).Append(": ").AppendLine(ex.Message);
                foreach (DictionaryEntry entry in ex.Data)
                {
                    text.Append(indent).Append("  Data[").Append(entry.Key).Append("] = ").AppendLine(entry.Value?.ToString());
                }

                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    foreach (var line in ex.StackTrace.Split('\n'))
                    {
                        text.Append(indent).Append("  ").AppendLine(line.TrimEnd('\r'));
                    }
                }
            }

            return text.ToString();
        }
    }
}
