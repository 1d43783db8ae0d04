using BlockBase;
using BlockData;
using Maximinus;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class StartupTests
    {
        readonly GameSession game;
        public StartupTests(GameSession game) { this.game = game; }

        [Fact]
        public void IntroLevelLoadsUnderPressAThenAClaimsThePadAndOpensTheMainMenu()
        {
            game.WaitFor("the intro level", () => Updates.IsIntro && LevelData.ReadyForDisplay && !LevelData.Loading, 120);
            game.WaitFor("the splash to end", () => MaximinusGame.SplashAlmostFinished);
            Assert.True(GameSession.MenuShown(MenusBlock.IDpressA));
            Assert.False(MaximinusGame.Input.PadIndexFound);

            game.Press("Return");
            game.WaitFor("the main menu", () => GameSession.MenuShown(MenusBlock.IDmain), 10);
            Assert.True(MaximinusGame.Input.PadIndexFound);

            game.Press("BackSpace");
            game.WaitFor("PRESS A again", () => GameSession.MenuShown(MenusBlock.IDpressA), 10);
            Assert.False(MaximinusGame.Input.PadIndexFound);
        }
    }
}
