using System;
using System.Linq;
using CysaLin.Services;
using CysaLin.UI;
using CysaLin.Views;
using Xunit;

namespace CysaLin.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartPageHasEveryToolAndATileOpensItsPageAndBackReturns()
        {
            var settings = new AppSettings();
            using (var form = new MainForm(settings, new FfmpegService(settings)))
            {
                var home = TestSupport.Find<HomeView>(form).Single();
                var tiles = TestSupport.Find<ToolTile>(home).ToList();
                Assert.Equal(Enum.GetValues(typeof(ToolKind)).Cast<ToolKind>().OrderBy(kind => kind), tiles.Select(tile => tile.Kind).Distinct().OrderBy(kind => kind));

                TestSupport.Click(tiles.First(tile => tile.Kind == ToolKind.CreateFolders));
                var page = TestSupport.Find<CreateFoldersView>(form).Single();
                Assert.Empty(TestSupport.Find<HomeView>(form));

                TestSupport.Click(TestSupport.Find<BackButton>(page).Single());
                Assert.Single(TestSupport.Find<HomeView>(form));
                Assert.True(page.IsDisposed);
            }
        }
    }
}
