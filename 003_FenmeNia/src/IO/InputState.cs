/*
 * Holds a per-frame snapshot of keyboard, mouse and four gamepads, with the previous frame's
 * copies, and turns them into menu, movement, camera, zoom and text-entry queries. Update must run
 * once per frame before any query, because single-press tests compare the current state with the
 * one it replaced. Named actions are resolved through the input map in Global.config, which
 * LoadMappings reads from or writes to disk. Locking the mouse pins the cursor to a fixed point so
 * camera look can read each frame's offset from it.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System.IO;

namespace FenmeNia.IO
{
    public static class InputState
    {
        // used to determine which key is pressed
        public static KeyboardState keyState;

        // used to determine if a key was pressed last frame
        public static KeyboardState oldkeyState;

        // the state of the mouse on the current frame
        public static Vector2 mousePos;

        // if mouse position is locked, these are the values of the locked position
        public static int xLock = FenmeNia.ScreenSystem.ScreenManager.ScreenWidth >> 2,
                          yLock = FenmeNia.ScreenSystem.ScreenManager.ScreenHeight >> 2;

        private const float MAX_ANALOGUE = 1f;
        private const float MIN_ANALOGUE = -1f;

        public static MouseState mouseButtonState = new MouseState();   // state of the mouse (current)
        public static MouseState oldMouseButtonState = new MouseState();// state of the mouse (last frame)
 
        public static GamePadState[] padState = new GamePadState[4];    // state of each controller
        public static GamePadState[] oldPadState = new GamePadState[4]; // state of each controller (last frame)

        /// <summary>
        /// isInputAllowed gates the menu select and back, movement, camera, zoom, action and text
        /// queries; while it is false they return their empty value.
        /// </summary>
        public static bool isInputReceived, isInputAllowed;

        static bool mousePositionLocked = false;
        public static bool MousePositionLocked
        {
            get { return mousePositionLocked; }
            // Locking moves the cursor to (xLock, yLock), a quarter of the screen width and
            // height, e.g. (320, 180) for 1280×720. It copies the fresh mouse state into both
            // current and old, so MouseStateChanged and the scroll delta show no change until the
            // next Update.
            set
            {
                mousePositionLocked = value;

                if ( mousePositionLocked )
                {
                    Mouse.SetPosition( xLock, yLock );

                    mousePos.X = xLock;
                    mousePos.Y = yLock;

                    mouseButtonState = Mouse.GetState();
                    oldMouseButtonState = mouseButtonState;
                }
            }
        }

        public static Vector2 MousePosition { get { return mousePos; } }
        /// <summary>
        /// Any difference between the two whole snapshots counts as a change.
        /// </summary>
        public static bool MouseStateChanged { get { return mouseButtonState != oldMouseButtonState; } }

        #region Menu Methods
        /// <summary>
        /// Thresholds of ±0.3 act as a dead zone. The four direction checks read only the
        /// thumbstick and ignore isInputAllowed.
        /// </summary>
        public static bool MenuUp(int i)
        {
            return padState[i].ThumbSticks.Left.Y > 0.3f;
        }

        public static bool MenuDown(int i)
        {
            return padState[i].ThumbSticks.Left.Y < -0.3f;
        }

        public static bool MenuLeft(int i = 0)
        {
            return padState[i].ThumbSticks.Left.X < -0.3f;
        }

        public static bool MenuRight(int i = 0)
        {
            return padState[i].ThumbSticks.Left.X > 0.3f;
        }

        /// <summary>
        /// Accepts the Return key through its single-press test, or A pressed this frame after
        /// being released last frame, so holding A triggers only once.
        /// </summary>
        public static bool MenuSelect(int i = 0)
        {
            if (isInputAllowed)
            {
                if (Input.Return.TestSinglePress())
                    return true;
                return padState[i].Buttons.A == ButtonState.Pressed &&
                    oldPadState[i].Buttons.A == ButtonState.Released;
            }
            return false;
        }

        // Scroll Up = Positive
        // Scroll Down = Negative
        public static bool MouseScroll(out int value)
        {
            // ScrollWheelValue is cumulative, so the difference is this frame's movement; for
            // example 240 then 360 gives 120 and returns true.
            value = mouseButtonState.ScrollWheelValue - oldMouseButtonState.ScrollWheelValue;
            if(value != 0)
                return true;
            else
                return false;
        }

        public static bool MenuBack(int i)
        {
            if (isInputAllowed)
            {
                if (Input.Escape.TestSinglePress())
                    return true;
                // && binds tighter than ||, so this means Back newly pressed or B newly pressed.
                return padState[i].Buttons.Back == ButtonState.Pressed &&
                    oldPadState[i].Buttons.Back == ButtonState.Released ||
                    padState[i].Buttons.B == ButtonState.Pressed &&
                    oldPadState[i].Buttons.B == ButtonState.Released;
            }
            return false;
        }
        #endregion

        #region Camera methods

        /// <summary>
        /// Starts from pad i's left stick. Each keyboard movement action on pad 0 overrides its
        /// axis with ±1, forward over backward and left over right.
        /// </summary>
        public static Vector2 Move(int i = 0)
        {
            Vector2 moveDirection = Vector2.Zero;
            if (isInputAllowed)
            {
                float xDirecton = padState[i].ThumbSticks.Left.X, yDirection = padState[i].ThumbSticks.Left.Y;
                if (TestActionDown("MoveForward", 0))
                    yDirection = 1f;
                else if (TestActionDown("MoveBackward", 0))
                    yDirection = -1f;

                if (TestActionDown("MoveLeft", 0))
                    xDirecton = -1f;
                else if (TestActionDown("MoveRight", 0))
                    xDirecton = 1f;
                moveDirection = new Vector2(xDirecton, yDirection);
                
                // Only vectors longer than 1 are normalized. Forward plus right gives (1, 1), with
                // squared length 2, which becomes about (0.707, 0.707); partial stick tilts keep
                // their size.
                float moveVectorSquared = moveDirection.LengthSquared();
                if (moveVectorSquared > 1f)
                    moveDirection.Normalize();

            }
            return moveDirection;
        }

        public static Vector2 CameraMove(int i = 0)
        {
            Vector2 moveDirection = Vector2.Zero;
            if (isInputAllowed)
            {
                // The right stick is scaled by pad sensitivity. It is replaced entirely by the
                // mouse offset when mouse controls are on and the cursor is locked.
                moveDirection.X = padState[i].ThumbSticks.Right.X * Global.devData.padLookSensitivity.value;
                moveDirection.Y = padState[i].ThumbSticks.Right.Y * Global.devData.padLookSensitivity.value;

                if (Global.devData.mouseControls.active && mousePositionLocked)
                {
                    // Takes the offset from the lock point, then puts the cursor back so the next
                    // frame measures a fresh offset. Example: cursor at x 330 with xLock 320 gives
                    // 10, times 0.1 is 1, then that is multiplied by lookSensitivity.
                    moveDirection.X = mousePos.X - xLock;
                    moveDirection.Y = mousePos.Y - yLock;
                    Mouse.SetPosition(xLock, yLock);
                    moveDirection *= 0.1f;
                    moveDirection *= Global.devData.lookSensitivity.value;
                }
                if (!Global.devData.invertY.active)
                    moveDirection.Y = -moveDirection.Y;
                
            }
            return moveDirection;
        }

        /// <summary>
        /// Scroll takes priority: a nonzero wheel delta returns delta × −0.01, e.g. +120 gives
        /// −1.2. Otherwise the ZoomIn action gives −1 and ZoomOut gives 1, with ZoomOut winning
        /// when both fire.
        /// </summary>
        public static float CameraZoom(int i)
        {
            float value = 0f;
            
            if (isInputAllowed)
            {
            
                if(mouseButtonState != oldMouseButtonState)
                {
                    bool somethingWasPressed = false;

                    value = (float)mouseButtonState.ScrollWheelValue
                        - (float)oldMouseButtonState.ScrollWheelValue;
                    if(value != 0)
                        somethingWasPressed = true;

                    if (somethingWasPressed)
                        return value * (float)-1.0E-2;
                }

                if (TestActionSinglePress("ZoomIn", 0))
                    value = -1f;
                if (TestActionSinglePress("ZoomOut", 0))
                    value = 1f;
            }

            return value;
        }

        #endregion

        /// <summary>
        /// True while either shift key is held; FindNewKeys uses it to choose between the unshifted
        /// and shifted tables.
        /// </summary>
        public static bool Shift() //this is technically not part of the input class
        {
            return Input.LShift.TestDown() || Input.RShift.TestDown();
        }

        /// <summary>
        /// The three action tests forward to the configured input map for the given pad and report
        /// false while input is not allowed.
        /// </summary>
        public static bool TestActionDown(string name, byte padNumber)
        {
            if (isInputAllowed)
                return Global.config.m_inputMap.TestDown(name, padNumber);
            return false;
        }

        public static bool TestActionUp(string name, byte padNumber)
        {
            if (isInputAllowed)
                return Global.config.m_inputMap.TestUp(name, padNumber);
            return false;

        }

        public static bool TestActionSinglePress(string name, byte padNumber = 0)
        {
            if (isInputAllowed)
                return Global.config.m_inputMap.TestSinglePress(name, padNumber);
            return false;
        }

        /// <summary>
        /// Builds a table whose first column is a key name matched against Keys.ToString() and
        /// whose second is the text to add, chosen by input type and Shift. It then appends the
        /// text of each key pressed this frame that was up last frame. Types without a case keep
        /// the empty table and yield an empty string.
        /// </summary>
        public static string FindNewKeys(InputType type)
        {
            string newWord = "";
            if (isInputAllowed)
            {
                string[,] map = new string[0, 0];
                switch (type)
                {
                    case InputType.Numeric:
                        map = Global.NumberMap;
                        break;
                    case InputType.AlphabeticOnly:
                        if (Shift())
                            map = Global.LowerCaseMap;
                        else
                            map = Global.CapsMap;
                        break;
                    case InputType.Alphanumeric:
                    case InputType.AlphaNumericDash:
                        // Sized from the number and lower-case tables plus one dash row. The caps
                        // branch writes into the same rows, so CapsMap must not have more rows
                        // than LowerCaseMap.
                        map = new string[Global.NumberMap.GetLength(0) + Global.LowerCaseMap.GetLength(0) + (type == InputType.AlphaNumericDash ? 1 : 0),2];
                        if (type == InputType.AlphaNumericDash)
                        {
                            map[map.GetLength(0) - 1, 0] = "OemMinus";
                            map[map.GetLength(0) - 1, 1] = "-";
                        }
                        for (int i = 0; i < Global.NumberMap.GetLength(0); i++)
                        {
                            map[i, 0] = Global.NumberMap[i, 0];
                            map[i, 1] = Global.NumberMap[i, 1];
                        }
                        if (!Shift())
                        {
                            
                            for (int i = 0; i < Global.LowerCaseMap.GetLength(0); i++)
                            {
                                map[Global.NumberMap.GetLength(0) + i, 0] = Global.LowerCaseMap[i, 0];
                                map[Global.NumberMap.GetLength(0) + i, 1] = Global.LowerCaseMap[i, 1];
                            }
                        }
                        else
                        {
                            for (int i = 0; i < Global.CapsMap.GetLength(0); i++)
                            {
                                map[Global.NumberMap.GetLength(0) + i, 0] = Global.CapsMap[i, 0];
                                map[Global.NumberMap.GetLength(0) + i, 1] = Global.CapsMap[i, 1];
                            }
                        }
                        break;
                    case InputType.IPAddress:
                        // Numbers, then letters, then the two IPPoint rows in the last two slots.
                        map = new string[Global.NumberMap.GetLength(0) + Global.LowerCaseMap.GetLength(0) + 2, 2];
                        for (int i = 0; i < Global.NumberMap.GetLength(0); i++)
                        {
                            map[i, 0] = Global.NumberMap[i, 0];
                            map[i, 1] = Global.NumberMap[i, 1];
                        }
                        if (!Shift())
                        {

                            for (int i = 0; i < Global.LowerCaseMap.GetLength(0); i++)
                            {
                                map[Global.NumberMap.GetLength(0) + i, 0] = Global.LowerCaseMap[i, 0];
                                map[Global.NumberMap.GetLength(0) + i, 1] = Global.LowerCaseMap[i, 1];
                            }
                        }
                        else
                        {
                            for (int i = 0; i < Global.CapsMap.GetLength(0); i++)
                            {
                                map[Global.NumberMap.GetLength(0) + i, 0] = Global.CapsMap[i, 0];
                                map[Global.NumberMap.GetLength(0) + i, 1] = Global.CapsMap[i, 1];
                            }
                        }
                        map[map.GetLength(0) - 2, 0] = Global.IPPoint[0, 0];
                        map[map.GetLength(0) - 2, 1] = Global.IPPoint[0, 1];
                        map[map.GetLength(0) - 1, 0] = Global.IPPoint[1, 0];
                        map[map.GetLength(0) - 1, 1] = Global.IPPoint[1, 1];
                        break;
                    case InputType.All:
                        int pointer = 0;
                        // Sized from the unshifted tables. With Shift, the shifted number, caps
                        // and shifted special tables fill the same layout, so together they must
                        // fit that total.
                        map = new string[Global.NumberMap.GetLength(0) + Global.LowerCaseMap.GetLength(0) + Global.SpecialMap.GetLength(0), 2];
                        if (!Shift())
                        {
                            for (int i = 0; i < Global.NumberMap.GetLength(0); i++)
                            {
                                map[i, 0] = Global.NumberMap[i, 0];
                                map[i, 1] = Global.NumberMap[i, 1];
                            }
                            pointer += Global.NumberMap.GetLength(0);
                            for (int i = 0; i < Global.LowerCaseMap.GetLength(0); i++)
                            {
                                map[pointer + i, 0] = Global.LowerCaseMap[i, 0];
                                map[pointer + i, 1] = Global.LowerCaseMap[i, 1];
                            }
                            pointer += Global.LowerCaseMap.GetLength(0);
                            for (int i = 0; i < Global.SpecialMap.GetLength(0); i++)
                            {
                                map[pointer + i, 0] = Global.SpecialMap[i, 0];
                                map[pointer + i, 1] = Global.SpecialMap[i, 1];
                            }
                        }
                        else
                        {
                            for (int i = 0; i < Global.ShiftedNumbersMap.GetLength(0); i++)
                            {
                                map[i, 0] = Global.ShiftedNumbersMap[i, 0];
                                map[i, 1] = Global.ShiftedNumbersMap[i, 1];
                            }
                            pointer += Global.ShiftedNumbersMap.GetLength(0);
                            for (int i = 0; i < Global.CapsMap.GetLength(0); i++)
                            {
                                map[pointer + i, 0] = Global.CapsMap[i, 0];
                                map[pointer + i, 1] = Global.CapsMap[i, 1];
                            }
                            pointer += Global.CapsMap.GetLength(0);
                            for (int i = 0; i < Global.ShiftedSpecialMap.GetLength(0); i++)
                            {
                                map[pointer + i, 0] = Global.ShiftedSpecialMap[i, 0];
                                map[pointer + i, 1] = Global.ShiftedSpecialMap[i, 1];
                            }
                        }
                        break;
                }
                Keys[] _newKeys = keyState.GetPressedKeys();
                foreach (Keys key in _newKeys)
                {
                    // The first matching row wins, and a key adds text only on the frame it goes
                    // down. Several new keys append in the order GetPressedKeys returns them.
                    for (int i = 0; i < map.GetLength(0); i++)
                        if (key.ToString() == map[i,0] && oldkeyState.IsKeyUp(key))
                        {
                            newWord = newWord + map[i,1];
                            break;
                        }
                }
            }
            return newWord;
        }

        /// <summary>
        /// Only FileNotFoundException is handled: a missing file yields default settings that are
        /// written out at once, while other I/O or read errors propagate.
        /// </summary>
        public static void LoadMappings()
        {
            try
            {
                using (FileStream fs = new FileStream("Content/Config.bin", FileMode.Open))
                {
                    BinaryReader reader = new BinaryReader(fs);
                    Global.config = ConfigData.LoadFromFile(reader);
                }
            }
            catch (FileNotFoundException)
            {
                Global.config = new ConfigData();
                SaveMappings();
            }
        }
        public static void SaveMappings()
        {
            // FileMode.Create replaces any existing file.
            using (FileStream fs = new FileStream("Content/Config.bin", FileMode.Create))
            {
                BinaryWriter writer = new BinaryWriter(fs);
                Global.config.SaveToFile(writer);
            }

        }

        //'updates the state of input once per frame
        public static void Update()
        {
            // Previous states must be saved before the new ones are read; in the reverse order
            // every single-press test would see old equal to current.
            oldkeyState = keyState;
            keyState = Keyboard.GetState();
            oldMouseButtonState = mouseButtonState;
            mouseButtonState = Mouse.GetState();

            // Pads 0 to 3 map to PlayerIndex One to Four.
            for (int i = 0; i < 4; i++)
            {
                oldPadState[i] = padState[i];
                padState[i] = GamePad.GetState((PlayerIndex)i);
            }
        }

        /// <summary>
        /// Clears isInputReceived and returns false only when no key, left or right mouse button,
        /// listed pad 0 button, D-pad direction or stick deflection is active. Otherwise it returns
        /// true without changing the field. Sticks must read exactly 0, so any reported deflection
        /// counts as input.
        /// </summary>
        public static bool SetIsInputReceived()
        {
            if (keyState.GetPressedKeys().Length == 0 && 
                mouseButtonState.LeftButton != ButtonState.Pressed &&
                mouseButtonState.RightButton != ButtonState.Pressed &&
                !padState[0].IsButtonDown(Buttons.X) && !padState[0].IsButtonDown(Buttons.A) && !padState[0].IsButtonDown(Buttons.Y) && !padState[0].IsButtonDown(Buttons.B) &&
                !padState[0].IsButtonDown(Buttons.LeftShoulder) && !padState[0].IsButtonDown(Buttons.RightShoulder) && 
                !padState[0].IsButtonDown(Buttons.LeftTrigger) && !padState[0].IsButtonDown(Buttons.RightTrigger) && 
                !padState[0].IsButtonDown(Buttons.Start) && !padState[0].IsButtonDown(Buttons.Back) &&
                padState[0].DPad.Up == ButtonState.Released && padState[0].DPad.Down == ButtonState.Released && 
                padState[0].DPad.Left == ButtonState.Released && padState[0].DPad.Right == ButtonState.Released &&
                padState[0].ThumbSticks.Left.X == 0.0f && padState[0].ThumbSticks.Left.Y == 0.0f &&
                padState[0].ThumbSticks.Right.X == 0.0f && padState[0].ThumbSticks.Right.Y == 0.0f)
            {
                isInputReceived = false;
                return false;
            }
            return true;
        }


        /// <summary>
        /// True while any of the four movement actions is held on pad 0; false whenever input is
        /// not allowed.
        /// </summary>
        public static bool IsMoving()
        {
            return TestActionDown("MoveForward", 0) || 
                   TestActionDown("MoveBackward", 0) || 
                   TestActionDown("MoveLeft", 0) || 
                   TestActionDown("MoveRight", 0);
        }
    }
}
