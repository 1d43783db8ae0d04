/*
 * Checks the startup path on the shared game session: PRESS A is shown with no pad index, Return
 * reaches the main menu and sets a pad index, and BackSpace goes back to PRESS A and clears it
 * again.
 */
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
            // If the shared session already holds a pad index, BackSpace from the main menu first
            // brings back PRESS A with no pad index.
            if (MaximinusGame.Input.PadIndexFound)
            {
                game.ToMainMenu();
                game.KeyUntil("BackSpace", "PRESS A", () => GameSession.MenuShown(MenusBlock.IDpressA) && !MaximinusGame.Input.PadIndexFound);
            }
            game.WaitFor("PRESS A", () => GameSession.MenuShown(MenusBlock.IDpressA) && !MaximinusGame.Input.PadIndexFound, 10);

            game.KeyUntil("Return", "the main menu", () => GameSession.MenuShown(MenusBlock.IDmain));
            Assert.True(MaximinusGame.Input.PadIndexFound);

            game.KeyUntil("BackSpace", "PRESS A again", () => GameSession.MenuShown(MenusBlock.IDpressA));
            Assert.False(MaximinusGame.Input.PadIndexFound);
        }
    }
}
