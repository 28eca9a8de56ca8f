/*
 * Shows the perk purchase screen: it lays out 30 perk tiles (nine groups of three ordinary perks
 * plus three larger mega perks) on a background, shows each one as owned, buyable or unavailable
 * for the local player, and buys a perk when its tile is clicked. LoadContent builds the tiles,
 * reads their descriptions from perks.txt and loads the tile textures, then
 * SetupScreenElementPositions scales the fixed layout coordinates to the current screen, and
 * Draw2D repeats that layout each frame before drawing. HandleInput and Draw2D both reach the
 * player's PSCharacterPerkSystem through GetPerkSystem and use the same hit test, so a click lands
 * on the same tile that shows the hover highlight.
 */
using FenmeNia;
using FenmeNia.Graphics.UI;

using FenmeNia.IO;
using FenmeNia.ScreenSystem;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace PlainSight
{
    /// <summary>
    /// Screen state is held in arrays indexed by the enums below, and the tile array and the
    /// position array share indices for their first 30 entries.
    /// </summary>
    class PerkScreen : GameScreen
    {
        /// <summary>
        /// One entry per clickable perk tile; kMaxElements is the count (30), sizes m_perkElement
        /// and ends every loop over the tiles.
        /// </summary>
        public enum PerkElements
        {
            kRun1,
            kRun2,
            kRun3,
            kJump1,
            kJump2,
            kJump3,
            kRecovery1,
            kRecovery2,
            kRecovery3,
            kShield1,
            kShield2,
            kShield3,
            kShieldRecharge1,
            kShieldRecharge2,
            kShieldRecharge3,
            kWarning1,
            kWarning2,
            kWarning3,
            kDetonateSpeed1,
            kDetonateSpeed2,
            kDetonateSpeed3,
            kDashCharge1,
            kDashCharge2,
            kDashCharge3,
            kDash1,
            kDash2,
            kDash3,
            /// <summary>
            /// The last three entries are the mega perks; LoadContent flags them with m_isMegaPerk
            /// and HandleInput tests for these three indices to set the mega perk achievements.
            /// </summary>
            kMegaPerkEvasive,
            kMegaPerkDefensive,
            kMegaPerkOffensive,
            kMaxElements
        };

        /// <summary>
        /// Indices into m_positions. The first 30 members must stay in the same order as
        /// PerkElements, because SetupScreenElementPositions copies m_positions[i] into
        /// m_perkElement[i] by raw index; inserting a member before kBackground would shift every
        /// tile onto the wrong spot.
        /// </summary>
        public enum ScreenElements
        {
            kRun1,
            kRun2,
            kRun3,
            kJump1,
            kJump2,
            kJump3,
            kRecovery1,
            kRecovery2,
            kRecovery3,
            kShield1,
            kShield2,
            kShield3,
            kShieldRecharge1,
            kShieldRecharge2,
            kShieldRecharge3,
            kWarning1,
            kWarning2,
            kWarning3,
            kDetonateSpeed1,
            kDetonateSpeed2,
            kDetonateSpeed3,
            kDashCharge1,
            kDashCharge2,
            kDashCharge3,
            kDash1,
            kDash2,
            kDash3,
            kMegaPerkEvasive,
            kMegaPerkDefensive,
            kMegaPerkOffensive,
            /// <summary>
            /// Members from here on are non-tile screen positions, but they are still shifted left
            /// along with the tiles in the non-widescreen layout.
            /// </summary>
            kBackground,
            kCollectedExpPoints,
            kDescBox,

            kSpaceToExit,
            kCost,
            kMaxElements,
        };

        /// <summary>
        /// Indices into m_perkTextures. Each tile state has an ordinary and a mega variant, and
        /// SortPerkTexture picks the variant from the tile's m_isMegaPerk flag.
        /// </summary>
        public enum ScreenTextures
        {
            kBackground,
            kUpgradeAvailable,
            kUpgradeComplete,
            kUpgradeHover,
            kUpgradeUnavailable,
            kUpgradeHighlight,
            kMegaUpgradeAvailable,
            kMegaUpgradeComplete,
            kMegaUpgradeHover,
            kMegaUpgradeUnavailable,
            kMegaUpgradeHighlight,
            kMaxElements
        }

        /// <summary>
        /// Scale from layout units to screen pixels, recomputed by SetupScreenElementPositions;
        /// they stay 1.0 until that first runs, and every position, tile size and hit region is
        /// multiplied by them.
        /// </summary>
        private float m_screenResRatioX = 1.0f;
        private float m_screenResRatioY = 1.0f;

        Texture2D[] m_perkTextures;
        /// <summary>
        /// Scaled screen positions, rebuilt on every SetupScreenElementPositions call.
        /// </summary>
        private Vector2[] m_positions = new Vector2[(int)ScreenElements.kMaxElements];
        private PerkElement[] m_perkElement = new PerkElement[(int)PerkElements.kMaxElements];
        /// <summary>
        /// Shared overlay tiles that hold the hover textures; Draw2D moves one onto the hovered
        /// tile and draws it on top, so after LoadContent only their position changes.
        /// </summary>
        private PerkElement m_perkHighlight = new PerkElement();
        private PerkElement m_megaPerkHighlight = new PerkElement();

        /// <summary>
        /// Returns the local player's perk system from the current game screen. With no game screen
        /// it returns a newly built PSCharacterPerkSystem, so callers get an object that is not
        /// null, but it is not tied to any character and a new one is made on each such call.
        /// </summary>
        private PSCharacterPerkSystem GetPerkSystem()
        {
            if (CurrentGame.GameScreen != null)
            {
                return CurrentGame.GameScreen.Characters[(int)CurrentGame.GameScreen.LocalPlayerIndex].m_perkSystem;
            }

            return new PSCharacterPerkSystem();
        }

        /// <summary>
        /// m_perkText looks up screen strings in perks.txt by key; m_text is the wrapped text
        /// block, replaced each time a description is drawn.
        /// </summary>
        private BEText m_perkText;
        private WrappedText m_text;

        /// <summary>
        /// One clickable tile: the texture for its current state, its scaled top-left position, the
        /// identifier sent to the perk system, its description, and whether it uses the larger mega
        /// size.
        /// </summary>
        private class PerkElement
        {
            public Texture2D m_currentTexture;
            public Vector2 m_position;
            public string m_perkName;
            public string m_perkDesc;
            public bool m_isMegaPerk;

            public PerkElement()
            {
                m_perkName = "";
                // Placeholder text that remains only until LoadContent assigns a description or an
                // empty string.
                m_perkDesc = "Please write a description for this perk. It probably helps you in some way or another.";
                m_position = Vector2.Zero;
                m_currentTexture = null;
                m_isMegaPerk = false;
            }
        }

        /// <summary>
        /// Tile sizes in screen pixels, set by SetupScreenElementPositions from 100x32 layout units
        /// for ordinary perks and 200x64 for mega perks; the same sizes are used both to draw a
        /// tile and to hit-test it.
        /// </summary>
        private float m_perkWidth;
        private float m_perkHeight;

        private float m_megaPerkWidth;
        private float m_megaPerkHeight;

        public PerkScreen()
            : base(true)
        {
            m_visibleMouse = true;
        }

        /// <summary>
        /// Steps run in a fixed order: the text table and tile objects must exist before the name
        /// and description assignments, and the textures must be loaded before
        /// SetupScreenElementPositions, which reads the text table for m_text and gives each tile
        /// the unavailable texture.
        /// </summary>
        public override void LoadContent()
        {
            base.LoadContent();

            m_perkText = new BEText("perks.txt");

            // Creates all 30 tile objects first so the assignments below can index any of them.
            for (int i = 0; i < (int)PerkElements.kMaxElements; ++i)
            {
                m_perkElement[i] = new PerkElement();
            }

            GetPerkSystem();

            // Each m_perkName is the identifier passed to BuyPerk, HasPerk, CanBuyPerk,
            // GetPerkCost and SetPerkVariable, so it must match the perk system's naming exactly;
            // each description is looked up in perks.txt by its own short key.
            m_perkElement[(int)PerkElements.kRun1].m_perkName = "Run1";
            m_perkElement[(int)PerkElements.kRun1].m_perkDesc = m_perkText["RUN1"];

            m_perkElement[(int)PerkElements.kRun2].m_perkName = "Run2";
            m_perkElement[(int)PerkElements.kRun2].m_perkDesc = m_perkText["RUN2"];

            m_perkElement[(int)PerkElements.kRun3].m_perkName = "Run3";
            m_perkElement[(int)PerkElements.kRun3].m_perkDesc = m_perkText["RUN3"];

            m_perkElement[(int)PerkElements.kJump1].m_perkName = "Jump1";
            m_perkElement[(int)PerkElements.kJump1].m_perkDesc = m_perkText["JUMP1"];

            m_perkElement[(int)PerkElements.kJump2].m_perkName = "Jump2";
            m_perkElement[(int)PerkElements.kJump2].m_perkDesc = m_perkText["JUMP2"];

            m_perkElement[(int)PerkElements.kJump3].m_perkName = "Jump3";
            m_perkElement[(int)PerkElements.kJump3].m_perkDesc = m_perkText["JUMP3"];

            m_perkElement[(int)PerkElements.kRecovery1].m_perkName = "Recovery1";
            m_perkElement[(int)PerkElements.kRecovery1].m_perkDesc = m_perkText["REC1"];

            m_perkElement[(int)PerkElements.kRecovery2].m_perkName = "Recovery2";
            m_perkElement[(int)PerkElements.kRecovery2].m_perkDesc = m_perkText["REC2"];

            m_perkElement[(int)PerkElements.kRecovery3].m_perkName = "Recovery3";
            m_perkElement[(int)PerkElements.kRecovery3].m_perkDesc = m_perkText["REC3"];

            m_perkElement[(int)PerkElements.kShield1].m_perkName = "Shield1";
            m_perkElement[(int)PerkElements.kShield1].m_perkDesc = m_perkText["SHLD1"];

            m_perkElement[(int)PerkElements.kShield2].m_perkName = "Shield2";
            m_perkElement[(int)PerkElements.kShield2].m_perkDesc = m_perkText["SHLD2"];

            m_perkElement[(int)PerkElements.kShield3].m_perkName = "Shield3";
            m_perkElement[(int)PerkElements.kShield3].m_perkDesc = m_perkText["SHLD3"];

            m_perkElement[(int)PerkElements.kShieldRecharge1].m_perkName = "ShieldRecharge1";
            m_perkElement[(int)PerkElements.kShieldRecharge1].m_perkDesc = m_perkText["SHRC1"];

            m_perkElement[(int)PerkElements.kShieldRecharge2].m_perkName = "ShieldRecharge2";
            m_perkElement[(int)PerkElements.kShieldRecharge2].m_perkDesc = m_perkText["SHRC2"];

            m_perkElement[(int)PerkElements.kShieldRecharge3].m_perkName = "ShieldRecharge3";
            m_perkElement[(int)PerkElements.kShieldRecharge3].m_perkDesc = m_perkText["SHRC3"];

            m_perkElement[(int)PerkElements.kWarning1].m_perkName = "Warning1";
            m_perkElement[(int)PerkElements.kWarning1].m_perkDesc = m_perkText["WARN1"];

            m_perkElement[(int)PerkElements.kWarning2].m_perkName = "Warning2";
            m_perkElement[(int)PerkElements.kWarning2].m_perkDesc = m_perkText["WARN2"];

            m_perkElement[(int)PerkElements.kWarning3].m_perkName = "Warning3";
            m_perkElement[(int)PerkElements.kWarning3].m_perkDesc = m_perkText["WARN3"];

            m_perkElement[(int)PerkElements.kDetonateSpeed1].m_perkName = "DetonateSpeed1";
            m_perkElement[(int)PerkElements.kDetonateSpeed1].m_perkDesc = m_perkText["DECH1"];

            m_perkElement[(int)PerkElements.kDetonateSpeed2].m_perkName = "DetonateSpeed2";
            m_perkElement[(int)PerkElements.kDetonateSpeed2].m_perkDesc = m_perkText["DECH2"];

            m_perkElement[(int)PerkElements.kDetonateSpeed3].m_perkName = "DetonateSpeed3";
            m_perkElement[(int)PerkElements.kDetonateSpeed3].m_perkDesc = m_perkText["DECH3"];

            m_perkElement[(int)PerkElements.kDashCharge1].m_perkName = "DashCharge1";
            m_perkElement[(int)PerkElements.kDashCharge1].m_perkDesc = m_perkText["CHRG1"];

            m_perkElement[(int)PerkElements.kDashCharge2].m_perkName = "DashCharge2";
            m_perkElement[(int)PerkElements.kDashCharge2].m_perkDesc = m_perkText["CHRG2"];

            m_perkElement[(int)PerkElements.kDashCharge3].m_perkName = "DashCharge3";
            m_perkElement[(int)PerkElements.kDashCharge3].m_perkDesc = m_perkText["CHRG3"];

            m_perkElement[(int)PerkElements.kDash1].m_perkName = "Dash1";
            m_perkElement[(int)PerkElements.kDash1].m_perkDesc = m_perkText["DASH1"];

            m_perkElement[(int)PerkElements.kDash2].m_perkName = "Dash2";
            m_perkElement[(int)PerkElements.kDash2].m_perkDesc = m_perkText["DASH2"];

            m_perkElement[(int)PerkElements.kDash3].m_perkName = "Dash3";
            m_perkElement[(int)PerkElements.kDash3].m_perkDesc = m_perkText["DASH3"];

            // Only these three tiles set m_isMegaPerk, which selects the larger drawn size, the
            // mega textures and the larger hit region.
            m_perkElement[(int)PerkElements.kMegaPerkEvasive].m_perkName = "MegaPerkEvasive";
            m_perkElement[(int)PerkElements.kMegaPerkEvasive].m_perkDesc = m_perkText["MEGAE"];
            m_perkElement[(int)PerkElements.kMegaPerkEvasive].m_isMegaPerk = true;

            m_perkElement[(int)PerkElements.kMegaPerkDefensive].m_perkName = "MegaPerkDefensive";
            m_perkElement[(int)PerkElements.kMegaPerkDefensive].m_perkDesc = m_perkText["MEGAD"];
            m_perkElement[(int)PerkElements.kMegaPerkDefensive].m_isMegaPerk = true;

            m_perkElement[(int)PerkElements.kMegaPerkOffensive].m_perkName = "MegaPerkOffensive";
            m_perkElement[(int)PerkElements.kMegaPerkOffensive].m_perkDesc = m_perkText["MEGAO"];
            m_perkElement[(int)PerkElements.kMegaPerkOffensive].m_isMegaPerk = true;

            // Array sized by ScreenTextures.kMaxElements; each texture is loaded through the
            // screen's ContentManager by asset path.
            m_perkTextures = new Texture2D[(int)ScreenTextures.kMaxElements];
            m_perkTextures[(int)ScreenTextures.kBackground] = ContentManager.Load<Texture2D>("Content/Textures/UI/InGameHUD/PerkHUD/bg");
            m_perkTextures[(int)ScreenTextures.kUpgradeAvailable] = ContentManager.Load<Texture2D>("Content/Textures/UI/InGameHUD/PerkHUD/upgrade_available");
            m_perkTextures[(int)ScreenTextures.kUpgradeComplete] = ContentManager.Load<Texture2D>("Content/Textures/UI/InGameHUD/PerkHUD/upgrade_complete");
            m_perkTextures[(int)ScreenTextures.kUpgradeHover] = ContentManager.Load<Texture2D>("Content/Textures/UI/InGameHUD/PerkHUD/upgrade_hover");
            m_perkTextures[(int)ScreenTextures.kUpgradeUnavailable] = ContentManager.Load<Texture2D>("Content/Textures/UI/InGameHUD/PerkHUD/upgrade_unavailable");

            m_perkTextures[(int)ScreenTextures.kMegaUpgradeAvailable] = ContentManager.Load<Texture2D>("Content/Textures/UI/InGameHUD/PerkHUD/mega_available");
            m_perkTextures[(int)ScreenTextures.kMegaUpgradeComplete] = ContentManager.Load<Texture2D>("Content/Textures/UI/InGameHUD/PerkHUD/mega_complete");
            m_perkTextures[(int)ScreenTextures.kMegaUpgradeHover] = ContentManager.Load<Texture2D>("Content/Textures/UI/InGameHUD/PerkHUD/mega_hover");
            m_perkTextures[(int)ScreenTextures.kMegaUpgradeUnavailable] = ContentManager.Load<Texture2D>("Content/Textures/UI/InGameHUD/PerkHUD/mega_unavailable");

            // The highlight overlays use the hover textures and empty names; the mega overlay
            // needs m_isMegaPerk set so it is drawn at the 200x64 mega size.
            m_perkHighlight.m_currentTexture = m_perkTextures[(int)ScreenTextures.kUpgradeHover];
            m_perkHighlight.m_perkName = "";
            m_perkHighlight.m_perkDesc = "";

            m_megaPerkHighlight.m_currentTexture = m_perkTextures[(int)ScreenTextures.kMegaUpgradeHover];
            m_megaPerkHighlight.m_isMegaPerk = true;
            m_megaPerkHighlight.m_perkName = "";
            m_megaPerkHighlight.m_perkDesc = "";
            
            SetupScreenElementPositions();
        }

        /// <summary>
        /// Converts the fixed layout into screen pixels. Widescreen layouts are measured against
        /// 1280x800 and others against 1024x768; for example a 1920x1200 widescreen display gives
        /// ratios of 1.5, putting Run1 at (429, 345) and making ordinary tiles 150x48.
        /// </summary>
        void SetupScreenElementPositions()
        {
            if (Global.devData.wideScreen.active)
            {
                m_screenResRatioX = ScreenManager.ScreenWidth / 1280.0f;
                m_screenResRatioY = ScreenManager.ScreenHeight / 800.0f;
            }
            else
            {
                m_screenResRatioX = ScreenManager.ScreenWidth / 1024.0f;
                m_screenResRatioY = ScreenManager.ScreenHeight / 768.0f;
            }
            // Wrap width in pixels for the initial m_text block; unlike the description wrap
            // width, it is not scaled.
            int wordW = 200;
            
            m_perkWidth = 100.0f * m_screenResRatioX;
            m_perkHeight = 32.0f * m_screenResRatioY;

            m_megaPerkWidth = 200.0f * m_screenResRatioX;
            m_megaPerkHeight = 64.0f * m_screenResRatioY; 

            m_positions[(int)ScreenElements.kBackground] = new Vector2(0.0f * m_screenResRatioX, 0.0f * m_screenResRatioY);

            // Builds a centred wrapped block from the SEL entry at the origin; DrawPerkDesc
            // replaces m_text whenever a hovered perk's description is drawn.
            m_text = new WrappedText(ScreenManager.HudSmallFont, m_perkText["SEL"], new Vector2(0.0f, 0.0f), wordW, false, WrappedText.Alignment.Centre);

            // Centre point for the player's point total drawn by Draw2D.
            m_positions[(int)ScreenElements.kCollectedExpPoints] = new Vector2(310.0f * m_screenResRatioX, 535.0f * m_screenResRatioY);
            
			
			// kDescBox is the centre of the hovered description, kCost is the right edge and
			// vertical centre of its cost, and kSpaceToExit is the horizontal centre and top edge
			// of the exit prompt.
			m_positions[(int)ScreenElements.kDescBox] = new Vector2(967.0f * m_screenResRatioX, 563.0f * m_screenResRatioY);
            m_positions[(int)ScreenElements.kSpaceToExit] = new Vector2(640.0f * m_screenResRatioX, 727.0f * m_screenResRatioY);
            m_positions[(int)ScreenElements.kCost] = new Vector2(995.0f * m_screenResRatioX, 674.0f * m_screenResRatioY);

            // Ordinary tiles sit in columns of three whose rows are 34 layout units apart, a
            // 32-unit tile plus a 2-unit gap; the upper six columns start at Y 230 and the lower
            // three at Y 574.
            m_positions[(int)ScreenElements.kRun1] = new Vector2(286.0f * m_screenResRatioX, 230.0f * m_screenResRatioY);
            m_positions[(int)ScreenElements.kRun2] = new Vector2(286.0f * m_screenResRatioX, 264.0f * m_screenResRatioY);
            m_positions[(int)ScreenElements.kRun3] = new Vector2(286.0f * m_screenResRatioX, 298.0f * m_screenResRatioY);

            m_positions[(int)ScreenElements.kJump1] = new Vector2(405.0f * m_screenResRatioX, 230.0f * m_screenResRatioY);
            m_positions[(int)ScreenElements.kJump2] = new Vector2(405.0f * m_screenResRatioX, 264.0f * m_screenResRatioY);
            m_positions[(int)ScreenElements.kJump3] = new Vector2(405.0f * m_screenResRatioX, 298.0f * m_screenResRatioY);

            m_positions[(int)ScreenElements.kRecovery1] = new Vector2(522.0f * m_screenResRatioX, 230.0f * m_screenResRatioY);
            m_positions[(int)ScreenElements.kRecovery2] = new Vector2(522.0f * m_screenResRatioX, 264.0f * m_screenResRatioY);
            m_positions[(int)ScreenElements.kRecovery3] = new Vector2(522.0f * m_screenResRatioX, 298.0f * m_screenResRatioY);

            m_positions[(int)ScreenElements.kShield1] = new Vector2(658.0f * m_screenResRatioX, 230.0f * m_screenResRatioY);
            m_positions[(int)ScreenElements.kShield2] = new Vector2(658.0f * m_screenResRatioX, 264.0f * m_screenResRatioY);
            m_positions[(int)ScreenElements.kShield3] = new Vector2(658.0f * m_screenResRatioX, 298.0f * m_screenResRatioY);

            m_positions[(int)ScreenElements.kShieldRecharge1] = new Vector2(775.0f * m_screenResRatioX, 230.0f * m_screenResRatioY);
            m_positions[(int)ScreenElements.kShieldRecharge2] = new Vector2(775.0f * m_screenResRatioX, 264.0f * m_screenResRatioY);
            m_positions[(int)ScreenElements.kShieldRecharge3] = new Vector2(775.0f * m_screenResRatioX, 298.0f * m_screenResRatioY);

            m_positions[(int)ScreenElements.kWarning1] = new Vector2(892.0f * m_screenResRatioX, 230.0f * m_screenResRatioY);
            m_positions[(int)ScreenElements.kWarning2] = new Vector2(892.0f * m_screenResRatioX, 264.0f * m_screenResRatioY);
            m_positions[(int)ScreenElements.kWarning3] = new Vector2(892.0f * m_screenResRatioX, 298.0f * m_screenResRatioY);

            m_positions[(int)ScreenElements.kDetonateSpeed1] = new Vector2(471.0f * m_screenResRatioX, 574.0f * m_screenResRatioY);
            m_positions[(int)ScreenElements.kDetonateSpeed2] = new Vector2(471.0f * m_screenResRatioX, 608.0f * m_screenResRatioY);
            m_positions[(int)ScreenElements.kDetonateSpeed3] = new Vector2(471.0f * m_screenResRatioX, 642.0f * m_screenResRatioY);

            m_positions[(int)ScreenElements.kDashCharge1] = new Vector2(590.0f * m_screenResRatioX, 574.0f * m_screenResRatioY);
            m_positions[(int)ScreenElements.kDashCharge2] = new Vector2(590.0f * m_screenResRatioX, 608.0f * m_screenResRatioY);
            m_positions[(int)ScreenElements.kDashCharge3] = new Vector2(590.0f * m_screenResRatioX, 642.0f * m_screenResRatioY);

            m_positions[(int)ScreenElements.kDash1] = new Vector2(708.0f * m_screenResRatioX, 574.0f * m_screenResRatioY);
            m_positions[(int)ScreenElements.kDash2] = new Vector2(708.0f * m_screenResRatioX, 608.0f * m_screenResRatioY);
            m_positions[(int)ScreenElements.kDash3] = new Vector2(708.0f * m_screenResRatioX, 642.0f * m_screenResRatioY);

            // Mega tiles are 200 units wide, so Evasive spans X 355 to 555 and Defensive 725 to
            // 925 at Y 332, just under the upper grid ending at 298 + 32 = 330; Offensive sits at
            // Y 676, just under the lower grid ending at 674.
            m_positions[(int)ScreenElements.kMegaPerkEvasive] = new Vector2(355.0f * m_screenResRatioX, 332.0f * m_screenResRatioY);
            m_positions[(int)ScreenElements.kMegaPerkDefensive] = new Vector2(725.0f * m_screenResRatioX, 332.0f * m_screenResRatioY);
            m_positions[(int)ScreenElements.kMegaPerkOffensive] = new Vector2(540.0f * m_screenResRatioX, 676.0f * m_screenResRatioY);

            // For the 1024-wide layout every position, tiles and HUD text alike, moves left by 128
            // layout units, half of the 256 difference between the two layout widths; at ratio 1.0
            // Run1 ends up at X 158.
            if (!Global.devData.wideScreen.active)
            {
                for (int i = 0; i < (int)ScreenElements.kMaxElements; ++i)
                {
                    // The offset is multiplied by the same ratio as the positions, so the shift is
                    // applied in layout units.
                    m_positions[i].X -= 128.0f * m_screenResRatioX;
                }
            }

            // Copies the first 30 positions into the tiles by shared index and resets every tile
            // to the ordinary unavailable texture; SortPerkTexture sets the real state texture
            // before each draw.
            for (int i = 0; i < (int)PerkElements.kMaxElements; ++i)
            {
                m_perkElement[i].m_position = m_positions[i];
                m_perkElement[i].m_currentTexture = m_perkTextures[(int)ScreenTextures.kUpgradeUnavailable];
            }
        }

        /// <summary>
        /// Only defers to the base class; the textures came from ContentManager and are not
        /// disposed here.
        /// </summary>
        public override void UnloadContent(bool hardExit)
        {
            base.UnloadContent(hardExit);
        }

        /// <summary>
        /// Passes input to the gameplay screen first, then, while input is allowed, turns a single
        /// left-click into a purchase attempt on any tile under the cursor.
        /// </summary>
        public override void HandleInput()
        {
            GameplayScreen.Instance.HandleInput();
            if (InputState.isInputAllowed)
            {
                if (Input.MouseLeft.TestSinglePress())
                {
                    // Every tile is tested rather than stopping at the first hit; tile regions in
                    // this layout do not overlap, so at most one tile matches a click.
                    for (int i = 0; i < (int)PerkElements.kMaxElements; ++i)
                    {
                        if (CheckForMouseOver(m_perkElement[i].m_position, m_perkElement[i]))
                        {
                            PSCharacterPerkSystem system = GetPerkSystem();
                            // BuyPerk decides whether the purchase happens; only on success is the
                            // perk applied to the local character through SetPerkVariable with the
                            // same name.
                            if (system.BuyPerk(m_perkElement[i].m_perkName))
                            {
                                CurrentGame.GameScreen.Characters[(int)CurrentGame.GameScreen.LocalPlayerIndex].SetPerkVariable(m_perkElement[i].m_perkName);

                                // Buying any mega perk sets the mega perk achievement, and once
                                // all three are owned, checked by name after this purchase, the
                                // all-mega achievement is set as well.
                                if (i == (int)PerkElements.kMegaPerkDefensive || i == (int)PerkElements.kMegaPerkEvasive || i == (int)PerkElements.kMegaPerkOffensive)
                                {
                                    PSAchievement.SetAchievement(EAchievements.ACH_BUY_MEGAPERK);
                                    if (system.HasPerk(m_perkElement[(int)PerkElements.kMegaPerkDefensive].m_perkName)
                                      && system.HasPerk(m_perkElement[(int)PerkElements.kMegaPerkEvasive].m_perkName)
                                        && system.HasPerk(m_perkElement[(int)PerkElements.kMegaPerkOffensive].m_perkName))
                                    {
                                        PSAchievement.SetAchievement(EAchievements.ACH_BUY_ALLMEGA);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private bool IsMegaPerk(PerkElement perkElement)
        {
            return perkElement.m_isMegaPerk;
        }

        /// <summary>
        /// Chooses the tile's texture from the perk system: owned shows complete, otherwise buyable
        /// shows available, otherwise it stays unavailable. Ownership is checked first, so an owned
        /// perk shows complete even if CanBuyPerk would also report it as buyable. Each branch
        /// picks the mega or ordinary variant.
        /// </summary>
        private void SortPerkTexture(PerkElement perkElement)
        {
            PSCharacterPerkSystem system = GetPerkSystem();
            
            if (IsMegaPerk(perkElement))
            {
                perkElement.m_currentTexture = m_perkTextures[(int)ScreenTextures.kMegaUpgradeUnavailable];
            }
            else
            {
                perkElement.m_currentTexture = m_perkTextures[(int)ScreenTextures.kUpgradeUnavailable];
            }
            if (system.HasPerk(perkElement.m_perkName))
            {
                if (IsMegaPerk(perkElement))
                {
                    perkElement.m_currentTexture = m_perkTextures[(int)ScreenTextures.kMegaUpgradeComplete];
                }
                else
                {
                    perkElement.m_currentTexture = m_perkTextures[(int)ScreenTextures.kUpgradeComplete];
                }
            }
            else if (system.CanBuyPerk(perkElement.m_perkName))
            {
                if (IsMegaPerk(perkElement))
                {
                    perkElement.m_currentTexture = m_perkTextures[(int)ScreenTextures.kMegaUpgradeAvailable];
                }
                else
                {
                    perkElement.m_currentTexture = m_perkTextures[(int)ScreenTextures.kUpgradeAvailable];
                }
            }
        }

        /// <summary>
        /// Hit-tests a region the size of the texture scaled to the screen, with its top-left
        /// corner at position.
        /// </summary>
        bool CheckForMouseOver(Vector2 position, Texture2D texture)
        {
            Rectangle region = new Rectangle();
            region.X = (int)position.X;
            region.Y = (int)position.Y;
            region.Width = (int)(texture.Width * m_screenResRatioX);
            region.Height = (int)(texture.Height * m_screenResRatioY);

            return IsMouseWithinRegion(region);
        }

        /// <summary>
        /// Hit-tests the same rectangle DrawPerkElement draws, using the mega or ordinary size from
        /// the tile's flag; position and size are truncated to whole pixels.
        /// </summary>
        bool CheckForMouseOver(Vector2 position, PerkElement perkElement)
        {
            Rectangle region = new Rectangle();
            region.X = (int)position.X;
            region.Y = (int)position.Y;

            if (IsMegaPerk(perkElement))
            {
                region.Width = (int)m_megaPerkWidth;
                region.Height = (int)m_megaPerkHeight;
            }
            else
            {
                region.Width = (int)m_perkWidth;
                region.Height = (int)m_perkHeight;
            }


            return IsMouseWithinRegion(region);
        }

        /// <summary>
        /// Uses strict comparisons on every edge, so a cursor exactly on a border counts as
        /// outside: with Left 286 and Right 386, X 286 and 386 miss while 287 hits.
        /// </summary>
        public bool IsMouseWithinRegion(Rectangle region)
        {
            return (InputState.MousePosition.X > region.Left && InputState.MousePosition.X < region.Right && InputState.MousePosition.Y < region.Bottom && InputState.MousePosition.Y > region.Top);
        }


        /// <summary>
        /// Stretches the tile's current texture to the ordinary or mega size at its position, so
        /// the drawn size depends on the flag and not on the texture's own dimensions.
        /// </summary>
        void DrawPerkElement(PerkElement perkElement)
        {
            if (IsMegaPerk(perkElement))
            {
                ScreenManager.SpriteBatch.Draw(perkElement.m_currentTexture, new Rectangle((int)perkElement.m_position.X, (int)perkElement.m_position.Y, (int)m_megaPerkWidth, (int)m_megaPerkHeight), Color.White);
            }
            else
            {
                ScreenManager.SpriteBatch.Draw(perkElement.m_currentTexture, new Rectangle((int)perkElement.m_position.X, (int)perkElement.m_position.Y, (int)m_perkWidth, (int)m_perkHeight), Color.White);
            }

            var system = GetPerkSystem();
            if (!system.HasPerk(perkElement.m_perkName))
            {
                Vector2 points = ScreenManager.HudSmallFont.MeasureString(perkElement.m_perkName);
            }
        }

        /// <summary>
        /// Draws the hovered perk's cost and description. The cost is right-aligned to kCost and
        /// vertically centred: a cost measuring 30x20 with kCost at (995, 674) is drawn at (965,
        /// 664).
        /// </summary>
        void DrawPerkDesc(string desc, string cost)
        {
            // Draw the cost
            Vector2 measure = ScreenManager.HudMedFont.MeasureString(cost);
            ScreenManager.DrawOutlinedString(ScreenManager.HudMedFont, cost, new Vector2(m_positions[(int)ScreenElements.kCost].X - measure.X , m_positions[(int)ScreenElements.kCost].Y - measure.Y * 0.5f), Color.White, Color.Transparent);

            // Rebuilds the wrapped description at kDescBox with a wrap width of 200 layout units,
            // then moves it back by half its measured width and height so kDescBox becomes its
            // centre.
            m_text = new WrappedText(ScreenManager.HudSmallFont, desc, m_positions[(int)ScreenElements.kDescBox], (int)(200 * m_screenResRatioX), false, WrappedText.Alignment.Left);

            float height = m_text.GetHeight();
            float width = m_text.GetWidth();
            Vector2 pos = m_text.Position;
            pos.X -= width * 0.5f;
            pos.Y -= height * 0.5f;

            m_text.Position = pos;
            m_text.Draw();
        }

        /// <summary>
        /// Per-frame draw: reapplies the layout, draws the background stretched by the ratios, then
        /// draws each tile with any hover overlay and description, then the point total and the
        /// exit prompt.
        /// </summary>
        public override void Draw2D()
        {	
			// Recomputes positions, sizes and m_text each frame from the current screen size; this
			// also resets every tile to the unavailable texture, which SortPerkTexture overwrites
			// in the loop below.
			SetupScreenElementPositions();
			
            float dTime = ScreenManager.ElapsedTime;			

            PSCharacterPerkSystem perkSystem = GetPerkSystem();

            // Draw stuff
            ScreenManager.SpriteBatch.Draw(m_perkTextures[(int)ScreenTextures.kBackground], new Rectangle((int)m_positions[(int)ScreenElements.kBackground].X, (int)m_positions[(int)ScreenElements.kBackground].Y, (int)(m_perkTextures[(int)ScreenTextures.kBackground].Width * m_screenResRatioX), (int)(m_perkTextures[(int)ScreenTextures.kBackground].Height * m_screenResRatioY)), Color.White);

            // Each tile's texture is chosen just before it is drawn, so it shows the perk system's
            // state for this frame.
            for (int i = 0; i < (int)PerkElements.kMaxElements; ++i)
            {
                SortPerkTexture(m_perkElement[i]);
                DrawPerkElement(m_perkElement[i]);
                
                // A hovered tile gets the overlay sized to match its kind, and its description and
                // its cost from the perk system are drawn right after it.
                if (CheckForMouseOver(m_perkElement[i].m_position, m_perkElement[i]))
                {
                    if (IsMegaPerk(m_perkElement[i]))
                    {
                        m_megaPerkHighlight.m_position = m_perkElement[i].m_position;
                        DrawPerkElement(m_megaPerkHighlight);                    
                    }
                    else
                    {
                        m_perkHighlight.m_position = m_perkElement[i].m_position;
                        DrawPerkElement(m_perkHighlight);
                    }

                    string desc = m_perkElement[i].m_perkDesc;

                    // GetPerkCost is looked up by the tile's name and converted to text for
                    // DrawPerkDesc.
                    DrawPerkDesc(desc, perkSystem.GetPerkCost(m_perkElement[i].m_perkName).ToString());
                }
            }

            // Draw the currently collected perk points
            string perkPoints = perkSystem.GetPoints().ToString();
            // The point total is centred on kCollectedExpPoints in both axes.
            Vector2 measure = ScreenManager.HudFont.MeasureString(perkPoints);
            ScreenManager.DrawOutlinedString(ScreenManager.HudFont, perkPoints, new Vector2(m_positions[(int)ScreenElements.kCollectedExpPoints].X - measure.X * 0.5f, m_positions[(int)ScreenElements.kCollectedExpPoints].Y - measure.Y * 0.5f), Color.White, Color.Transparent);

            // Draw SPACE TO EXIT
            string spaceText = m_perkText["EXIT"];
            // The exit prompt from the EXIT key is centred horizontally only; the Y of
            // kSpaceToExit is its top edge.
            measure = ScreenManager.HudFont.MeasureString(spaceText);
            ScreenManager.DrawOutlinedString(ScreenManager.HudFont, spaceText, new Vector2(m_positions[(int)ScreenElements.kSpaceToExit].X - measure.X * 0.5f, m_positions[(int)ScreenElements.kSpaceToExit].Y), Color.White, Color.Transparent);
        }

        /// <summary>
        /// This screen draws nothing in 3D.
        /// </summary>
        public override void Draw3D()
        {
        }
    }
}
