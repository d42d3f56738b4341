using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace FendetroOffice
{
    /// <summary>
    /// The add-in's client of the endpoint agent, one per scan, over the agent's local named pipe.
    /// The request is four lines (the .eml's path, the application, the item type, the Bcc
    /// recipients); the reply one line: "ALLOW token" or "BLOCK".
    /// </summary>
    public sealed class EPDLP_IPC
    {
        public const string PipeName = "EPDLP_IPC";
        private const int ConnectTimeoutMs = 1000;

        private readonly NamedPipeClientStream _pipe;

        /// <summary>Connects to the agent; throws when none listens.</summary>
        public EPDLP_IPC()
        {
            _pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
            try
            {
                _pipe.Connect(ConnectTimeoutMs);
            }
            catch
            {
                _pipe.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Sends the item for evaluation and waits for the verdict: true to allow, with the bypass
        /// token for the X-Fendetro-Skip header. A broken conversation allows, without a token.
        /// </summary>
        public bool EvaluateOutlookItem(string path, string appName, string itemType, string bccRecipients, out string token)
        {
            token = null;
            try
            {
                using (_pipe)
                {
                    UTF8Encoding utf8 = new UTF8Encoding(false);
                    StreamWriter writer = new StreamWriter(_pipe, utf8) { NewLine = "\n" };
                    foreach (string field in new[] { path, appName, itemType, bccRecipients })
                        writer.WriteLine((field ?? string.Empty).Replace('\r', ' ').Replace('\n', ' '));
                    writer.Flush();

                    string reply = new StreamReader(_pipe, utf8).ReadLine() ?? throw new IOException("the agent closed the pipe");
                    if (reply == "BLOCK") return false;
                    if (reply == "ALLOW" || reply.StartsWith("ALLOW "))
                    {
                        token = reply.Length > 6 ? reply.Substring(6) : null;
                        return true;
                    }
                    throw new IOException("unexpected reply '" + reply + "'");
                }
            }
            catch (IOException ex)
            {
                EtwLogger.LogWarn("[EmailDLP] EPDLP_IPC: {0}, allowing without a token", ex.Message);
                return true;
            }
        }
    }
}
