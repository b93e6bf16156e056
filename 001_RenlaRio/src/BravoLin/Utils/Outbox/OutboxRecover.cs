using Serilog;
using System.IO;

namespace BravoLin.Utils.Outbox
{
    public static class OutboxRecover
    {
        /// <summary>
        /// Moves back to pending every record that a previous run left in sending, so it is posted
        /// again.
        /// </summary>
        public static void RecoverSendingToPending(ILogger logger)
        {
            string pending = OutboxWriter.Folder(OutboxWriter.Pending);
            foreach (string file in Directory.GetFiles(OutboxWriter.Folder(OutboxWriter.Sending), "*.json"))
            {
                try
                {
                    File.Move(file, Path.Combine(pending, Path.GetFileName(file)));
                    logger.Information("[OUTBOX] recovered {File} to pending", Path.GetFileName(file));
                }
                catch (IOException ex)
                {
                    logger.Error(ex, "[OUTBOX] could not recover {File}", file);
                }
            }
        }
    }
}
