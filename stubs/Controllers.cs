// Stand-in for two Xbox 360 controllers (a device): controllers One and Two are SDL
// virtual game controllers in MonoGame's own SDL, driven from the keyboard or by tests.
//
// Key                   One                 Two
// Start / Back          Enter / Escape      O / U
// A / B                 Space / Backspace   NumPad0 / NumPad1
// X / Y                 X / Y               NumPad7 / NumPad5
// D-pad up/down/l/r     W / S / A / D       I / K / J / L
// Left stick u/d/l/r    arrow keys          NumPad8 / NumPad2 / NumPad4 / NumPad6
// Right stick up/down   PageUp / PageDown   NumPad9 / NumPad3
using System;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace BlazingBalls
{
    public static class VirtualControllers
    {
        // SDL_VirtualJoystickDesc of SDL 2.32 (version 1).
        [StructLayout(LayoutKind.Sequential)]
        struct Desc
        {
            public ushort Version, Type, Axes, ButtonCount, Hats, Vendor, Product, Padding;
            public uint ButtonMask, AxisMask;
            public IntPtr Name, UserData, Update, SetPlayerIndex, Rumble, RumbleTriggers, SetLED, SendEffect;
        }

        const string Sdl = "SDL2-2.0.so.0";
        [DllImport(Sdl)] static extern int SDL_JoystickAttachVirtualEx(ref Desc desc);
        [DllImport(Sdl)] static extern int SDL_JoystickDetachVirtual(int deviceIndex);
        [DllImport(Sdl)] static extern IntPtr SDL_JoystickOpen(int deviceIndex);
        [DllImport(Sdl)] static extern void SDL_JoystickClose(IntPtr joystick);
        [DllImport(Sdl)] static extern int SDL_JoystickInstanceID(IntPtr joystick);
        [DllImport(Sdl)] static extern int SDL_JoystickGetDeviceInstanceID(int deviceIndex);
        [DllImport(Sdl)] static extern int SDL_NumJoysticks();
        [DllImport(Sdl)] static extern int SDL_JoystickSetVirtualAxis(IntPtr joystick, int axis, short value);
        [DllImport(Sdl)] static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);

        // SDL's button order.
        static readonly Buttons[] order =
        {
            Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.Back, Buttons.BigButton, Buttons.Start,
            Buttons.LeftStick, Buttons.RightStick, Buttons.LeftShoulder, Buttons.RightShoulder,
            Buttons.DPadUp, Buttons.DPadDown, Buttons.DPadLeft, Buttons.DPadRight
        };

        // Per controller: a key for each button in SDL's order (None: no key), then the left
        // stick up, down, left, right and the right stick up, down.
        static readonly Keys[][] keys =
        {
            new[]
            {
                Keys.Space, Keys.Back, Keys.X, Keys.Y, Keys.Escape, Keys.None, Keys.Enter, Keys.None, Keys.None, Keys.None, Keys.None,
                Keys.W, Keys.S, Keys.A, Keys.D, Keys.Up, Keys.Down, Keys.Left, Keys.Right, Keys.PageUp, Keys.PageDown
            },
            new[]
            {
                Keys.NumPad0, Keys.NumPad1, Keys.NumPad7, Keys.NumPad5, Keys.U, Keys.None, Keys.O, Keys.None, Keys.None, Keys.None, Keys.None,
                Keys.I, Keys.K, Keys.J, Keys.L, Keys.NumPad8, Keys.NumPad2, Keys.NumPad4, Keys.NumPad6, Keys.NumPad9, Keys.NumPad3
            }
        };

        static readonly IntPtr name = Marshal.StringToHGlobalAnsi("Virtual Controller");
        static readonly IntPtr[] pads = new IntPtr[2];
        static readonly int[] ids = { -1, -1 }; // SDL instance IDs, -1: not attached

        // Raised after each Attach, so that tests can hook the games Program.Main starts.
        public static event Action<Game> Attached;

        // Each Game needs this: a Game's disposal (SDL_Quit) removes the controllers.
        // Controllers that are still there (no SDL_Quit since) are kept.
        public static void Attach(Game game)
        {
            SetConnected(PlayerIndex.One, true);
            SetConnected(PlayerIndex.Two, true);
            game.Components.Add(new KeyboardDriver(game));
            Attached?.Invoke(game);
        }

        static int DeviceIndex(int i)
        {
            for (int n = 0; n < SDL_NumJoysticks(); n++)
            {
                if (SDL_JoystickGetDeviceInstanceID(n) == ids[i])
                {
                    return n;
                }
            }
            return -1;
        }

        public static void SetConnected(PlayerIndex index, bool connected)
        {
            int i = (int)index;
            int device = DeviceIndex(i);
            if (connected && device < 0)
            {
                Desc desc = new Desc { Version = 1, Type = 1, Axes = 6, ButtonCount = 15, ButtonMask = 0x7fff, AxisMask = 0x3f, Name = name };
                pads[i] = SDL_JoystickOpen(SDL_JoystickAttachVirtualEx(ref desc));
                ids[i] = SDL_JoystickInstanceID(pads[i]);
            }
            else if (!connected && device >= 0)
            {
                SDL_JoystickDetachVirtual(device);
                SDL_JoystickClose(pads[i]);
                pads[i] = IntPtr.Zero;
                ids[i] = -1;
            }
        }

        public static void SetButton(PlayerIndex index, Buttons button, bool down)
        {
            SDL_JoystickSetVirtualButton(pads[(int)index], Array.IndexOf(order, button), (byte)(down ? 1 : 0));
        }

        // XNA's convention: Y points up (SDL's points down).
        public static void SetLeftStick(PlayerIndex index, Vector2 value)
        {
            SetStick(index, 0, value);
        }

        public static void SetRightStick(PlayerIndex index, Vector2 value)
        {
            SetStick(index, 2, value);
        }

        static void SetStick(PlayerIndex index, int axis, Vector2 value)
        {
            SDL_JoystickSetVirtualAxis(pads[(int)index], axis, (short)MathHelper.Clamp(value.X * 32767f, -32768f, 32767f));
            SDL_JoystickSetVirtualAxis(pads[(int)index], axis + 1, (short)MathHelper.Clamp(-value.Y * 32767f, -32768f, 32767f));
        }

        public static void Release(PlayerIndex index)
        {
            foreach (Buttons button in order)
            {
                SetButton(index, button, false);
            }
            SetLeftStick(index, Vector2.Zero);
            SetRightStick(index, Vector2.Zero);
        }

        // Applies only keys pressed or released since the last update.
        class KeyboardDriver : GameComponent
        {
            KeyboardState last;

            public KeyboardDriver(Game game)
                : base(game)
            {
            }

            public override void Update(GameTime gameTime)
            {
                KeyboardState now = Keyboard.GetState();
                for (int i = 0; i < 2; i++)
                {
                    PlayerIndex index = (PlayerIndex)i;
                    Keys[] k = keys[i];
                    for (int b = 0; b < order.Length; b++)
                    {
                        if (Changed(now, k[b]))
                        {
                            SetButton(index, order[b], now.IsKeyDown(k[b]));
                        }
                    }
                    if (Changed(now, k[15]) || Changed(now, k[16]) || Changed(now, k[17]) || Changed(now, k[18]))
                    {
                        SetLeftStick(index, new Vector2(Axis(now, k[18], k[17]), Axis(now, k[15], k[16])));
                    }
                    if (Changed(now, k[19]) || Changed(now, k[20]))
                    {
                        SetRightStick(index, new Vector2(0, Axis(now, k[19], k[20])));
                    }
                }
                last = now;
            }

            bool Changed(KeyboardState now, Keys key)
            {
                return key != Keys.None && now.IsKeyDown(key) != last.IsKeyDown(key);
            }

            static float Axis(KeyboardState now, Keys plus, Keys minus)
            {
                return (now.IsKeyDown(plus) ? 1 : 0) - (now.IsKeyDown(minus) ? 1 : 0);
            }
        }
    }
}
