/*
 * Sizes and places the HUD grid through the Grid class. The two settings are passed as delegates
 * that read the config on every call, so changes take effect without a restart. LateUpdate calls
 * Grid.Apply each frame. OnDestroy calls Grid.Restore, then points the delegates at fixed values.
 */
using BepInEx;
using BepInEx.Configuration;
using FentetorCore;
using UnityEngine;
using UnityEngine.UI;

namespace HudGrid
{
    public class Plugin : FentetorModule
    {
        static ConfigEntry<float> _slotSize;
        static ConfigEntry<bool> _useSlotSize;

        void Awake()
        {
            _useSlotSize = Config.Bind("General", "Use slot size", false,
                "Off (default): the slots as big as the food squares left of the health bar, each "
                + "row level with one of them and as far apart as they are: food, health bar and "
                + "grid as one block. On: every slot as big as Slot size, the grid standing on the "
                + "bottom of the health panel.");
            _slotSize = Config.Bind("General", "Slot size", 56.0f,
                new ConfigDescription("With Use slot size on: how big each slot of the grid is, "
                + "in the HUD's pixels (the game's hotbar slots are about 64). The game's HUD "
                + "scale applies on top. Works right away.",
                new AcceptableValueRange<float>(32.0f, 96.0f)));
            Grid.SlotSize = () => _slotSize.Value;
            Grid.LikeFood = () => !_useSlotSize.Value;
        }

        void LateUpdate()
        {
            Grid.Apply();
        }

        void OnDestroy()
        {
            // disabling restores the game's HUD and the grid goes with it
            Grid.Restore();
            // These fixed values match the settings' defaults: slot size 56 and Use slot size off.
            Grid.SlotSize = () => 56.0f;
            Grid.LikeFood = () => true;
        }
    }
}
