/*
 * Exercises how the bridge saves and reloads its connection settings and how it logs errors, each
 * test inside its own fresh temporary folder. Each test constructs ATBridgeMultiTradeManager on
 * that folder and discards the instance before it touches the static settings path or
 * showException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using C2BridgeAlgo;
using Xunit;

namespace C2Bridge.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another, which keeps them from racing on the
    /// manager's static members.
    /// </summary>
    [Collection("C2Bridge")]
    public class SettingsTests
    {
        [Fact]
        public void ConnectionIsSavedAndLoadedBack()
        {
            string sFolder = TestFolder.create();
            new ATBridgeMultiTradeManager(null, sFolder);
            List<ATBridgeTradeData> tradesData = new List<ATBridgeTradeData>();
            ATBridgeXMLFiler.getC2ConnectionData(tradesData, ATBridgeMultiTradeManager.msFilePathNameBridgeSettings);
            Assert.Empty(tradesData);

            tradesData.Add(new ATBridgeTradeData { msNTAccount = "Sim101", msNTStrategy = ATBridgeTradeData.msNTStrategyAny, msC2APIKey = "key-1", msC2StrategyID = "42" });
            // This entry leaves msNTStrategy unset, and only the first loaded entry is checked
            // field by field.
            tradesData.Add(new ATBridgeTradeData { msNTAccount = "Sim102", msC2APIKey = "key-2", msC2StrategyID = "43" });
            ATBridgeXMLFiler.setC2ConnectionData(tradesData, ATBridgeMultiTradeManager.msFilePathNameBridgeSettings);
            List<ATBridgeTradeData> loaded = new List<ATBridgeTradeData>();
            ATBridgeXMLFiler.getC2ConnectionData(loaded, ATBridgeMultiTradeManager.msFilePathNameBridgeSettings);

            // Comparing the sequences also checks that saving and loading keep the list order.
            Assert.Equal(new[] { "Sim101", "Sim102" }, loaded.Select(t => t.msNTAccount));
            ATBridgeTradeData trade = loaded[0];
            Assert.Equal("Sim101", trade.msNTAccount);
            Assert.Equal(ATBridgeTradeData.msNTStrategyAny, trade.msNTStrategy);
            Assert.Equal("key-1", trade.msC2APIKey);
            Assert.Equal("42", trade.msC2StrategyID);
        }

        [Fact]
        public void ExceptionIsWrittenToTheErrorsLog()
        {
            string sFolder = TestFolder.create();
            new ATBridgeMultiTradeManager(null, sFolder);
            ATBridgeMultiTradeManager.showException(new InvalidOperationException("bridge could not start"));
            string sLog = File.ReadAllText(Path.Combine(sFolder, "C2BridgeErrorsLogs.txt"));
            Assert.Contains("bridge could not start", sLog);
        }
    }

    internal static class TestFolder
    {
        internal static string create()
        {
            // The GUID in "N" format has no hyphens and gives each call a separate directory.
            string sFolder = Path.Combine(Path.GetTempPath(), "C2BridgeTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sFolder);
            // The trailing separator lets a file name be appended directly.
            return sFolder + Path.DirectorySeparatorChar;
        }
    }
}
