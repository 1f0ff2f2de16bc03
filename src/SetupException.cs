using System;

namespace EvtaLix.Setup
{
    /// <summary>A failure with a sentence for the user (Message) and the particulars for the log (Detail).</summary>
    internal sealed class SetupException : Exception
    {
        public SetupException(string message, string? detail = null, Exception? inner = null) : base(message, inner)
        {
            Detail = detail;
        }

        public string? Detail { get; }
    }
}
