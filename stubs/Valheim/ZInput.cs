// Stand-in for the game Valheim: the game's input. Buttons are named ("Use", "AutoPickup",
// "AltPlace", "Inventory") and each is bound to a key (E, V, LeftShift, Tab), so pressing the key
// presses the button too. The Press/Hold/Release and Set...Active calls are stand-in only: a
// host presses what a player would, and the next StandIn.Frame sees it.
using System.Collections.Generic;
using UnityEngine;

public static class ZInput
{
    // From the frame Down on, until the frame Up; a reset hides a button for the frame it was made in.
    private sealed class State
    {
        public int Down = int.MaxValue;
        public int Up = int.MaxValue;
        public int Reset = -1;
    }

    private static readonly Dictionary<string, KeyCode> Bindings = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E },
        { "AutoPickup", KeyCode.V },
        { "AltPlace", KeyCode.LeftShift },
        { "Inventory", KeyCode.Tab },
    };

    private static readonly Dictionary<string, State> Buttons = new Dictionary<string, State>();
    private static readonly Dictionary<KeyCode, State> Keys = new Dictionary<KeyCode, State>();
    private static bool s_gamepad;
    private static bool s_touch;

    /// <summary>Stand-in only: the button goes down in the next frame and up in the one after.</summary>
    public static void PressButton(string name) => Press(Button(name));

    /// <summary>Stand-in only: the button goes down in the next frame and stays held (a new world lets it go).</summary>
    public static void HoldButton(string name) => Hold(Button(name));

    /// <summary>Stand-in only: the key goes down in the next frame and up in the one after.</summary>
    public static void PressKey(KeyCode key) => Press(Key(key));

    /// <summary>Stand-in only: the key goes down in the next frame and stays held until ReleaseKey.</summary>
    public static void HoldKey(KeyCode key) => Hold(Key(key));

    /// <summary>Stand-in only: a held key goes up in the next frame.</summary>
    public static void ReleaseKey(KeyCode key) => Release(Key(key));

    /// <summary>Stand-in only: whether the player plays with a gamepad.</summary>
    public static void SetGamepadActive(bool active)
    {
        s_gamepad = active;
    }

    /// <summary>Stand-in only: whether the player plays on a touch screen.</summary>
    public static void SetTouchActive(bool active)
    {
        s_touch = active;
    }

    // A new world starts with nothing pressed, keyboard and mouse.
    internal static void Reset()
    {
        Buttons.Clear();
        Keys.Clear();
        s_gamepad = false;
        s_touch = false;
    }

    public static bool GetButtonDown(string name)
    {
        State button = Button(name);
        return button.Reset != Time.frameCount && (IsDown(button) || (Bindings.TryGetValue(name, out KeyCode key) && IsDown(Key(key))));
    }

    public static bool GetButton(string name)
    {
        State button = Button(name);
        return button.Reset != Time.frameCount && (IsHeld(button) || (Bindings.TryGetValue(name, out KeyCode key) && IsHeld(Key(key))));
    }

    /// <summary>The button counts as neither down nor held for the rest of this frame.</summary>
    public static void ResetButtonStatus(string name)
    {
        Button(name).Reset = Time.frameCount;
    }

    public static bool GetKeyDown(KeyCode key) => IsDown(Key(key));

    public static bool GetKey(KeyCode key) => IsHeld(Key(key));

    public static bool IsGamepadActive() => s_gamepad;

    public static bool IsTouchActive() => s_touch;

    private static State Button(string name)
    {
        if (!Buttons.TryGetValue(name, out State state))
        {
            Buttons[name] = state = new State();
        }
        return state;
    }

    private static State Key(KeyCode key)
    {
        if (!Keys.TryGetValue(key, out State state))
        {
            Keys[key] = state = new State();
        }
        return state;
    }

    private static bool IsDown(State state) => state.Down == Time.frameCount;

    private static bool IsHeld(State state) => state.Down <= Time.frameCount && Time.frameCount < state.Up;

    private static void Press(State state)
    {
        state.Down = Time.frameCount + 1;
        state.Up = Time.frameCount + 2;
    }

    private static void Hold(State state)
    {
        // Held already, or about to go down: it only stays down longer.
        bool pending = state.Down != int.MaxValue && state.Down > Time.frameCount;
        if (!IsHeld(state) && !pending)
        {
            state.Down = Time.frameCount + 1;
        }
        state.Up = int.MaxValue;
    }

    private static void Release(State state)
    {
        if (state.Up == int.MaxValue && state.Down != int.MaxValue)
        {
            state.Up = Mathf.Max(state.Down + 1, Time.frameCount + 1);
        }
    }
}
