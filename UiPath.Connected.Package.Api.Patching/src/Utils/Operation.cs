/*
 * Runs enum-numbered stages with resumable progress and times actions on the console. Stage reads
 * the last completed stage number from the stage file and skips any stage whose value is not above
 * it. Otherwise it runs and times the action, then writes that stage's number back.
 */
using System;
using System.Diagnostics;
using System.IO.Abstractions;

namespace UiPath.Connected.Package.Api.Patching.Utils
{
    public class Operation
    {
        private IFileSystem _fileSystem;
        private string _stageFilePath;
        private int _prepend;

        public Operation(IFileSystem fileSystem, string stageFilePath, int prepend = 0)
        {
            _fileSystem = fileSystem;
            _stageFilePath = stageFilePath;
            _prepend = prepend;
        }

        public void Stage<T>(T stage, Action stageAction) where T : System.Enum
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine($"Executing stage {stage}");
            Console.ForegroundColor = ConsoleColor.White;

            var value = -1;
            // Example: if the file holds 2, stages numbered 0 to 2 are skipped and stage 3 runs,
            // then writes 3. A missing file or unparsable text lets the stage run.
            if (_fileSystem.File.Exists(_stageFilePath) && int.TryParse(_fileSystem.File.ReadAllText(_stageFilePath), out value) && value >= (int)(object)stage)
            {
                Console.WriteLine(" skipping - already run");
                return;
            }

            Time(stage.ToString(), stageAction, _prepend);
            Console.WriteLine();
            // This is written only after the action returns, so an exception leaves the file
            // unchanged and the stage runs again next time.
            _fileSystem.File.WriteAllText(_stageFilePath, ((int)(object)stage).ToString());
        }

        public static void Time(string actionName, Action action, int prepend)
        {
            Time(actionName, () => { action(); return 0; }, prepend);
        }

        public static int Time(string actionName, Func<int> action, int prepend)
        {
            var stopwatch = Stopwatch.StartNew();
            var returnStatus = action();
            stopwatch.Stop();

            Console.WriteLine($"Run {actionName} in {(int)stopwatch.Elapsed.TotalSeconds}s".PadLeft(prepend));

            return returnStatus;
        }
    }
}
