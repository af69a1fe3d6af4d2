/*
 * Sends one "exit" line over the local named pipe that the tray form listens on, asking the
 * running tray to quit; connecting waits at most 3000 ms, and any failure is only logged.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using lordaLin;

namespace telreRix
{
    public class IPCClient
    {
        public void sendExitCommand()
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", Globals.ExitPipeName, PipeDirection.Out))
                {
                    client.Connect(3000);
                    // leaveOpen true leaves the pipe to its own using block.
                    using (var writer = new StreamWriter(client, Encoding.UTF8, 1024, true))
                    {
                        writer.AutoFlush = true;
                        writer.WriteLine("exit");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Unable to send tray exit command. error={0}", ex.Message);
            }
        }
    }
}
