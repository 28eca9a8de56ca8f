using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FenmeNia;
using FenmeNia.Graphics.UI;
using FenmeNia.IO;
using FenmeNia.ScreenSystem;

namespace PlainSight.Network
{
    /// <summary>
    /// The in-game chat: a ChatBox of fading lines above a TextEntryObject. Return opens the entry
    /// and sends what was typed (lines starting with '/' are commands for the host), Escape closes
    /// it.
    /// Player names are shown in their character's colour; index 255 is the game itself.
    /// </summary>
    public class ChatManager
    {
        private ChatBox m_box;
        private TextEntryObject m_entry;

        public bool HasInputFocus
        {
            get { return m_entry.HasInputFocus; }
        }

        /// <summary>
        /// position is the bottom line: the entry box ends there and the messages stack above it
        /// (or below, with scrollDown).
        /// </summary>
        public ChatManager(Vector2 position, bool scrollDown)
        {
            int width = ScreenManager.ScreenWidth / 3;
            position.Y += ScreenManager.ButtonFont.LineSpacing - ScreenManager.InputBox[1].Height;
            m_entry = new TextEntryObject(new StringOption("Say", "", 100), position, width, false, false, InputType.All, TextEntryObject.TitlePosition.Left);
            m_entry.triggerFired += delegate { Send(); };
            m_box = new ChatBox(position - new Vector2(0, ScreenManager.ButtonFont.LineSpacing), width, 8, scrollDown);
        }

        /// <summary>
        /// The Return that opens the entry is not passed on, so it does not send at once.
        /// </summary>
        public void HandleInput()
        {
            if (!m_entry.HasInputFocus)
            {
                m_entry.HasInputFocus = Input.Return.TestSinglePress();
            }
            else if (Input.Escape.TestSinglePress())
            {
                m_entry.CurrentString = "";
                m_entry.HasInputFocus = false;
            }
            else
            {
                m_entry.HandleInput();
            }
        }

        private void Send()
        {
            string text = m_entry.CurrentString;
            m_entry.CurrentString = "";
            m_entry.HasInputFocus = false;
            if (text.Trim().Length > 0)
                NetManager.Instance.SendChatString(text);
        }

        public void Update()
        {
            m_box.Update();
        }

        public void Draw()
        {
            m_box.Draw();
            if (m_entry.HasInputFocus)
                m_entry.Draw();
        }

        public void ReceiveChatMessage(int playerIndex, string message)
        {
            if (playerIndex == 255)
                Add(ChatWord.ParseIntoWords(message, Color.Yellow));
            else
                Add(Name(playerIndex, ":"), message);
        }

        public void KillMessage(byte attackerIndex, byte victimIndex)
        {
            Add(Name(attackerIndex, ""), "destroyed", victimIndex);
        }

        public void ExplosionKillMessage(byte detonatorIndex, byte bankTargetIndex, byte victimIndex)
        {
            Add(Name(detonatorIndex, ""), "blew up", victimIndex);
        }

        public void BlockSuccessMessage(byte blockerIndex, byte attackerIndex)
        {
            Add(Name(blockerIndex, ""), "blocked", attackerIndex);
        }

        public void RepelMessage(byte repellerIndex, byte repelledIndex)
        {
            Add(Name(repellerIndex, ""), "repelled", repelledIndex);
        }

        public void PlayerJoinMessage(byte playerIndex)
        {
            Add(Name(playerIndex, ""), "joined the game");
        }

        public void PlayerQuitMessage(byte playerIndex)
        {
            Add(Name(playerIndex, ""), "left the game");
        }

        private void Add(List<ChatWord> words, string text, byte otherIndex)
        {
            words.AddRange(ChatWord.ParseIntoWords(text, Color.White));
            words.AddRange(Name(otherIndex, ""));
            Add(words);
        }

        private void Add(List<ChatWord> words, string text)
        {
            words.AddRange(ChatWord.ParseIntoWords(text, Color.White));
            Add(words);
        }

        private void Add(List<ChatWord> words)
        {
            m_box.AddChatWords(words);
        }

        /// <summary>
        /// The player's name in their colour, followed by suffix.
        /// </summary>
        private static List<ChatWord> Name(int playerIndex, string suffix)
        {
            PSCharacter[] characters = CurrentGame.GameScreen == null ? null : CurrentGame.GameScreen.Characters;
            if (characters == null || playerIndex >= characters.Length || characters[playerIndex] == null)
                return ChatWord.ParseIntoWords("Player " + playerIndex + suffix, Color.White);
            return ChatWord.ParseIntoWords(characters[playerIndex].Name + suffix, new Color(characters[playerIndex].Colour));
        }
    }
}
