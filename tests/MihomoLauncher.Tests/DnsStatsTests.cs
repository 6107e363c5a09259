using System;
using System.IO;
using System.Runtime.Loader;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class DnsStatsTests : IDisposable
    {
        public DnsStatsTests()
        {
            Directory.CreateDirectory(VersionInfo.DataUserDir);
            File.Delete(DnsStats.FilePath);
        }

        public void Dispose() => File.Delete(DnsStats.FilePath);

        // A restart: the launcher's assembly loaded afresh reads what the first one saved.
        private static Type Restart()
        {
            var alc = new AssemblyLoadContext("restart", true);
            return alc.LoadFromAssemblyPath(typeof(DnsStats).Assembly.Location).GetType(typeof(DnsStats).FullName);
        }

        private static dynamic QueryAfterRestart(string tile) =>
            Restart().GetMethod(nameof(DnsStats.Query)).Invoke(null, new object[] { 1, tile, null });

        [Fact]
        public void AnswersAreCountedByTileAndSurviveARestart()
        {
            // What the main window feeds it from the engine log: allowed and blocked answers of two tiles.
            DnsStats.Record("Video", "www.youtube.com", DnsStats.Kind.Allowed, "US", "United States", "Google");
            DnsStats.Record("Video", "www.youtube.com", DnsStats.Kind.Allowed, "US", "United States", "Google");
            DnsStats.Record("Video", "ads.example", DnsStats.Kind.Rule, "", "", "");
            DnsStats.Record("Bank", "bank.example", DnsStats.Kind.Allowed, "", "", "");
            DnsStats.Record("Bank", "track.example", DnsStats.Kind.Stub, "", "", "");

            var video = DnsStats.Query(1, "Video");
            Assert.Equal((3, 2, 1), (video.N, video.Allowed, video.Blocked));
            Assert.Equal(new[] { "www.youtube.com", "ads.example" }, video.Domains.ConvertAll(r => r.Name));
            Assert.Equal(("United States", 2), (video.Countries[0].Name, video.Countries[0].N));
            var all = DnsStats.Query(1, null);
            Assert.Equal((5, 2), (all.N, all.Blocked));
            Assert.Equal(new[] { "Video", "Bank" }, all.Tiles.ConvertAll(r => r.Name));

            DnsStats.SaveAndWait();
            var again = QueryAfterRestart("Bank");
            Assert.Equal((2, 1, 1), ((int)again.N, (int)again.Allowed, (int)again.Stub));
            Assert.Equal("bank.example", (string)again.Domains[0].Name);
        }

        [Fact]
        public void AFileThatCannotBeReadAtStartIsReadLaterAndNotOverwritten()
        {
            // Each run of the launcher records one answer; the second finds the file locked at start.
            var first = Restart();
            var second = Restart();
            void Call(Type stats, string name, params object[] args) => stats.GetMethod(name).Invoke(null, args);
            void Answer(Type stats) => Call(stats, nameof(DnsStats.Record), "Bank", "bank.example", Enum.ToObject(stats.GetNestedType("Kind"), 0), "", "", "");
            Answer(first);
            Call(first, nameof(DnsStats.SaveAndWait));
            using (new FileStream(DnsStats.FilePath, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Answer(second);
                Call(second, nameof(DnsStats.SaveAndWait));
            }
            Call(second, nameof(DnsStats.Query), 1, "Bank", null);
            Call(second, nameof(DnsStats.SaveAndWait));

            Assert.Equal(2, (int)QueryAfterRestart("Bank").N);
        }
    }
}
