// Stands in for the maker's QuabeNix library: its logging and errors.
using System;
using System.Diagnostics;
using System.Xml;
using System.Xml.Linq;

namespace QuabeNix.Diagnostics
{
    /// <summary>
    /// The program's log, written through System.Diagnostics.Trace
    /// </summary>
    public sealed class Log
    {
        public static Log Current { get; } = new Log();

        public void Debug(Exception error) => Trace.WriteLine(error.ToString(), "Debug");

        public void Warning(Exception error) => Trace.TraceWarning(error.ToString());

        public void Error(Exception error) => Trace.TraceError(error.ToString());
    }

    /// <summary>
    /// An error that can be passed on as text, from one process to another
    /// </summary>
    public sealed class Error
    {
        private Error(string type, string message)
        {
            Type = type;
            Message = message;
        }

        public string Type { get; }

        public string Message { get; }

        public bool IsNotEmpty => Type.IsNotEmpty();

        public static Error Create(Exception error)
            => (error as ErrorException)?.Error ?? new Error(error.GetType().FullName, error.Message);

        /// <summary>
        /// Reads back the text of <see cref="EncodeAsString"/>; any other text gives an empty error
        /// </summary>
        public static Error Create(string text)
        {
            try
            {
                var element = XElement.Parse(text.AsString().Trim());
                if (element.Name == nameof(Error))
                {
                    return new Error(element.GetAttributeValue("Type").AsString(), element.GetAttributeValue("Message").AsString());
                }
            }
            catch (XmlException)
            {
            }

            return new Error(string.Empty, string.Empty);
        }

        public string EncodeAsString()
            => new XElement(nameof(Error), new XAttribute("Type", Type), new XAttribute("Message", Message))
                .ToString(SaveOptions.DisableFormatting);
    }

    public sealed class ErrorException : Exception
    {
        public ErrorException(Error error)
            : base(error.Message)
        {
            Error = error;
        }

        public Error Error { get; }
    }

    public static class LogManager
    {
        public static EventLog OpenApplicationEventLog(string source)
            => new EventLog("Application") { Source = source };
    }
}
