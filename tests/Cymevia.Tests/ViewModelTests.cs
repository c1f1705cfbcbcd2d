using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CYMEVIA.Diagnostics;
using CYMEVIA.Diagnostics.ViewModel;
using Xunit;

namespace Cymevia.Tests
{
    /// <summary>
    /// The collector's view models over the engine loaded from a copy of the built engine folder.
    /// </summary>
    public class ViewModelTests
    {
        private static DiagnosticsCollector NewCollector(EngineFolder folder)
        {
            return new DiagnosticsCollector(new DiagnosticsEngine(new DirectoryInfo(folder.Path)));
        }

        [Fact]
        public void SelectionCountsFollowTasksGroupsAndCategories()
        {
            DataSelection.ResetState();
            using (var folder = new EngineFolder())
            {
                var collector = NewCollector(folder);
                var configuration = collector.Configuration;
                Assert.Equal("Included data (3 of 3 selected)", configuration.Summary);
                Assert.Equal(new[] { "Configuration Files", "Crash Dumps", "Log Files" }, configuration.Categories.Select(c => c.Description));

                configuration.ToggleTaskItemCommand.Execute(configuration.Categories.Single(c => c.Description == "Log Files"));

                Assert.Equal("Included data (2 of 3 selected)", configuration.Summary);
                var core = configuration.Groups.Single(g => g.Description == "Core");
                Assert.Null(core.ShouldExecute);
                Assert.False(collector.Groups.SelectMany(g => g.Tasks).Single(t => t.Description == "Core Logs").ShouldExecute);

                // A mixed group is selected as a whole.
                configuration.ToggleTaskItemCommand.Execute(core);
                Assert.Equal("Included data (3 of 3 selected)", configuration.Summary);
                Assert.True(configuration.Categories.Single(c => c.Description == "Log Files").ShouldExecute);
            }
        }

        [Fact]
        public void SavedSelectionIsReadBack()
        {
            DataSelection.ResetState();
            try
            {
                using (var folder = new EngineFolder())
                {
                    var first = NewCollector(folder).Configuration;
                    first.Groups.Single(g => g.Description == "Crash Dumps").ShouldExecute = false;
                    DataSelection.SaveState(first.Groups.SelectMany(g => g.Tasks));

                    var second = NewCollector(folder).Configuration;

                    Assert.Equal("Included data (2 of 3 selected)", second.Summary);
                    Assert.False(second.Groups.Single(g => g.Description == "Crash Dumps").ShouldExecute);
                    Assert.True(second.Groups.Single(g => g.Description == "Core").ShouldExecute);
                }
            }
            finally
            {
                DataSelection.ResetState();
            }
        }

        [Fact]
        public void CollectDiagnosticsWritesSelectedTasksCommentsAndAttachments()
        {
            DataSelection.ResetState();
            using (var folder = new EngineFolder())
            {
                var collector = NewCollector(folder);
                File.WriteAllText(folder.PathOf("screen.png"), "picture");
                collector.FileName = folder.PathOf("out", "diagnostics.zip");
                collector.Comments = "Agent stopped at noon";
                collector.Attachments = new List<string> { folder.PathOf("screen.png") };
                collector.Configuration.Groups.Single(g => g.Description == "Crash Dumps").ShouldExecute = false;

                Assert.True(collector.CollectDiagnostics().Wait(30000));

                Assert.Same(collector.Outcome, collector.CurrentPage);
                Assert.StartsWith("File size: ", collector.Outcome.SizeInfo);
                var entries = EngineFolder.Entries(collector.FileName);
                Assert.Contains("Core/Core Logs/new.log", entries);
                Assert.Contains("Attachments/screen.png", entries);
                Assert.DoesNotContain("Core/Core Logs/old.log", entries);
                Assert.DoesNotContain(entries, e => e.StartsWith("Crash Dumps/"));
                using (var zip = ZipFile.OpenRead(collector.FileName))
                using (var reader = new StreamReader(zip.GetEntry("Comments.txt").Open()))
                {
                    Assert.Equal("Agent stopped at noon", reader.ReadToEnd());
                }
            }
        }
    }
}
