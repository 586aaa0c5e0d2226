using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using CalvaBex.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalvaBex.Tests
{
    static class TestSetup
    {
        /// <summary>
        /// The program's data folder (settings and log) lies under the application-data folder,
        /// which on Linux follows XDG_CONFIG_HOME: the tests get a folder of their own.
        /// </summary>
        [ModuleInitializer]
        internal static void UseOwnDataFolder()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lanmevex-tests-" + Environment.ProcessId)).FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        }

        public static void ClearStorage()
        {
            Directory.CreateDirectory(StorageFactory.DataFolder);
            File.Delete(StorageFactory.DefaultStorage.FilePath);
        }

        /// <summary>
        /// The first item received within 10 seconds that is wanted; the others are dropped.
        /// </summary>
        public static T Next<T>(BlockingCollection<T> received, Func<T, bool> wanted, string what)
        {
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (received.TryTake(out T item, TimeSpan.FromMilliseconds(Math.Max(0, (deadline - DateTime.Now).TotalMilliseconds))))
            {
                if (wanted(item))
                    return item;
            }
            throw new TimeoutException("not received: " + what);
        }
    }
}
