/*
 * Writes log lines to a temporary file while showing the toolkit's parts working together. Each
 * write is queued on one SingleLineKeeper worker, so lines from the main thread and from the
 * PeriodicTaskHolder's rounds never write to the file at the same time. Main also runs a small sum
 * on that worker and logs its result. It waits for three rounds, stops the holder and then the
 * keeper, and prints the file.
 */
using System;
using System.IO;
using System.Threading;

namespace LormeDex.Example
{
    static class Program
    {
        static void Main()
        {
            var path = Path.Combine(Path.GetTempPath(), "lormedex-example", "log.txt");
            // The stream is disposed at once, so this call only makes sure the folders and the
            // file exist before any job appends to the file.
            FileHelper.EnsureFileToWrite(path).Dispose();

            // Every line goes to the file through the keeper's one worker thread.
            var keeper = new SingleLineKeeper();
            Action<string> log = line => keeper.Invoke(() =>
            {
                using (var writer = new StreamWriter(FileHelper.EnsureFileToWrite(path, FileHelper.WriteFileMode.Append)))
                {
                    writer.WriteLine(line);
                }
            });

            int rounds = 0;
            var holder = new PeriodicTaskHolder(20);
            // The counter is read by Main while this job changes it on the holder's thread.
            // Interlocked keeps the two safe, and the first round logs "[round 1]".
            holder.AddTask(() => log("round {x}".AppointX(Interlocked.Increment(ref rounds)).Decor("[x]")));
            holder.Start();

            var squares = keeper.BeginInvoke(() =>
            {
                var sum = 0;
                for (int i = 1; i <= 10; ++i)sum += i * i;
                return sum;
            });
            // The result is 1+4+9+…+100 = 385.
            log("sum of squares 1..10 = {sum}".Appoint("sum", squares.Result));
            log("quoted: " + "lorme".Quot1() + " " + "dex".Quot2() + " " + "mid".SurroundWith("--"));

            while (Volatile.Read(ref rounds) < 3)Thread.Sleep(10);
            // The holder stops first because its job calls log, and log uses keeper.Invoke, which
            // throws once the keeper is stopped.
            holder.StopWait();
            keeper.StopAndWait();

            using (var reader = new StreamReader(FileHelper.TryOpenFile(path)))
            {
                Console.Write(reader.ReadToEnd());
            }
        }
    }
}
