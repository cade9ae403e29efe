// The start's entry point: a Session from the command line, fed the lines of standard input while frames run.
using System.Collections.Concurrent;
using System.Threading;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var session = new Session(args, System.Console.Out);
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = System.Console.In.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();
            // Frames keep running while no line is waiting; end of input saves and quits.
            while (!lines.IsCompleted)
            {
                if (lines.TryTake(out string line))
                {
                    session.Run(line);
                }
                else
                {
                    session.Frame();
                }
            }
            session.Quit();
        }
    }
}
