using FentetorCore;

namespace AchievementKeeper
{
    // The mod loader marks the game as modded, and a modded game grants no achievements. While this
    // module runs the mark is off; switched off, it is put back as it was.
    public class Plugin : FentetorModule
    {
        private bool _wasModded;

        private void Awake()
        {
            _wasModded = Game.isModded;
            Game.isModded = false;
        }

        private void OnDestroy()
        {
            Game.isModded = _wasModded;
        }
    }
}
