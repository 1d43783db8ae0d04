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
            Assert.True(game.StartedUnderPressA);
            if (MaximinusGame.Input.PadIndexFound)
            {
                game.ToMainMenu();
                game.Press("BackSpace");
            }
            game.WaitFor("PRESS A", () => GameSession.MenuShown(MenusBlock.IDpressA) && !MaximinusGame.Input.PadIndexFound, 10);

            game.Press("Return");
            game.WaitFor("the main menu", () => GameSession.MenuShown(MenusBlock.IDmain), 10);
            Assert.True(MaximinusGame.Input.PadIndexFound);

            game.Press("BackSpace");
            game.WaitFor("PRESS A again", () => GameSession.MenuShown(MenusBlock.IDpressA), 10);
            Assert.False(MaximinusGame.Input.PadIndexFound);
        }
    }
}
