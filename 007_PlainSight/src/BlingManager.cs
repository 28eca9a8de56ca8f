/*
 * Drives short-lived HUD text pop-ups. Each trigger method builds a UIWidget and gives it a chain
 * of UIWidgetBehaviour objects, each constructed from a named stock behaviour. It then sets the
 * widget's text from the BEText table and appends it to m_blingWidgets. SetupWidgets must run
 * before any trigger, because it creates the text table and the default behaviour and then fills
 * the stock list through SetupStockBehaviours. Each frame, Update advances live widgets and drops
 * dead ones, SortOverlaps separates overlapping pairs with extra updates, and the BehaviorModifier
 * receives the whole list. Draw then renders every widget in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

using FenmeNia;

using FenmeNia.ScreenSystem;


/// <summary>
/// The BlingManager handles all of the desired UI response 
/// 
/// </summary>

namespace PlainSight
{
    public class BlingManager
    {
        /// <summary>
        /// Live pop-ups, kept in trigger order; Update removes a widget once IsAlive reports false,
        /// and ClearBling empties the list.
        /// </summary>
        List<UIWidget> m_blingWidgets;
        /// <summary>
        /// Named templates filled by SetupStockBehaviours and searched by GetBehavior; trigger
        /// methods never add these instances to a widget but pass them to the UIWidgetBehaviour
        /// constructor, so each widget receives a newly constructed object.
        /// </summary>
        List<UIWidgetBehaviour> m_stockBehaviours;

        /// <summary>
        /// Fallback that GetBehavior returns for an unknown name: colours with alpha 0, zero start
        /// and end size, 5 second lifetime. It stays null until SetupWidgets runs.
        /// </summary>
        UIWidgetBehaviour m_defaultBehavior;
        /// <summary>
        /// Text table read from bling.txt and indexed by key (POINT, BLOCK, message names); it is
        /// created in SetupWidgets, so calling any trigger before that call dereferences null.
        /// </summary>
        BEText m_blingText;

        /// <summary>
        /// Receives the Name of each widget whose PassToBMod() is true during Update, and is then
        /// updated with the full widget list once per frame.
        /// </summary>
        BehaviorModifier m_widgetCatcher;

        // textures for the widgets to use
        List<Texture2D> m_widgetsTextures;


        /// <summary>
        /// The BlingManager constructor
        /// </summary>
        public BlingManager()
        {
            m_blingWidgets = new List<UIWidget>();
            m_widgetsTextures = new List<Texture2D>();
            m_stockBehaviours = new List<UIWidgetBehaviour>();

            // After construction only the lists and the catcher exist; the default behaviour, text
            // table, textures and stock behaviours all come from SetupWidgets.
            m_widgetCatcher = new BehaviorModifier();
        }


        /// <summary>
        /// retrives a behaviour based on its name
        /// </summary>
        /// <param name="behaviorName">the name of the desired behaviour</param>
        /// <returns>the found behavior, or the default behavior</returns>
        UIWidgetBehaviour GetBehavior(string behaviorName)
        {
            // Linear search by exact, case-sensitive name. With duplicate names the first one
            // added wins, and a miss returns m_defaultBehavior, which is null if SetupWidgets has
            // not run.
            for (int i = 0; i < m_stockBehaviours.Count; i++ )
            {
                if (m_stockBehaviours[i].GetName() == behaviorName)
                {
                    return m_stockBehaviours[i];
                }
            }

            return m_defaultBehavior;
        }

        /// <summary>
        ///  Sets up a bunch of premade behaviours based on the names in the dictionary
        /// </summary>
        public void SetupStockBehaviours()
        {
            //temp colours for widgets
            Color startCol = new Color(1.0f, 1.0f, 1.0f, 0.0f);
            Color endCol = new Color(1.0f, 1.0f, 1.0f, 0.5f);
            
            // Clearing first makes a repeat call replace the templates instead of appending behind
            // the old ones, which GetBehavior would still find first; the SpawnTopCentre points
            // are recomputed from the current screen size on every call.
            m_stockBehaviours.Clear();

            // SpawnTopCentre fades from alpha 0 to 0.5 and grows from 0 to 128 pixels in 0.12 s
            // between two horizontally centred points; on a 1280x800 screen these are (640, 350)
            // and (640, 250).
            UIWidgetBehaviour drift2 = new UIWidgetBehaviour();
            // positional stuff
            drift2.SetPos(new Vector2(((float)(ScreenManager.ScreenWidth / 2)), ((float)((ScreenManager.ScreenHeight / 2)) - 50 )),
                          new Vector2(((float)(ScreenManager.ScreenWidth / 2)), ((float)((ScreenManager.ScreenHeight / 2)) - 150 )));

            startCol = new Color(1.0f, 1.0f, 1.0f, 0.0f);
            endCol = new Color(1.0f, 1.0f, 1.0f, 0.5f);
            drift2.SetColors(startCol, endCol);
            drift2.SetLifeTime(0.12f);
            drift2.SetSizes(new Vector2(0, 0), new Vector2(128, 128));
            drift2.SetName("SpawnTopCentre");
            m_stockBehaviours.Add(drift2);



            // The remaining Spawn templates use fixed pixel coordinates instead of the screen
            // size, all starting at (600, 500); SpawnTopRight ends at (800, 300), SpawnRight at
            // (800, 500), SpawnLeft at (400, 500) and SpawnTopLeft at (400, 300).
            UIWidgetBehaviour drift3 = new UIWidgetBehaviour();
            // positional stuff
            drift3.SetPos(new Vector2(600.0f, 500.0f),
                          new Vector2(800.0f, 300.0f));

            startCol = new Color(1.0f, 1.0f, 1.0f, 0.0f);
            endCol = new Color(1.0f, 1.0f, 1.0f, 0.5f);
            drift3.SetColors(startCol, endCol);
            drift3.SetLifeTime(0.12f);
            drift3.SetSizes(new Vector2(0, 0), new Vector2(128, 128));
            drift3.SetName("SpawnTopRight");
            m_stockBehaviours.Add(drift3);


            UIWidgetBehaviour drift4 = new UIWidgetBehaviour();
            // positional stuff
            drift4.SetPos(new Vector2(600.0f, 500.0f),
                          new Vector2(800.0f, 500.0f));

            startCol = new Color(1.0f, 1.0f, 1.0f, 0.0f);
            endCol = new Color(1.0f, 1.0f, 1.0f, 0.5f);
            drift4.SetColors(startCol, endCol);
            drift4.SetLifeTime(0.12f);
            drift4.SetSizes(new Vector2(0, 0), new Vector2(128, 128));
            drift4.SetName("SpawnRight");
            m_stockBehaviours.Add(drift4);


            UIWidgetBehaviour drift5 = new UIWidgetBehaviour();
            // positional stuff
            drift5.SetPos(new Vector2(600.0f, 500.0f),
                          new Vector2(400.0f, 500.0f));

            startCol = new Color(1.0f, 1.0f, 1.0f, 0.0f);
            endCol = new Color(1.0f, 1.0f, 1.0f, 0.5f);
            drift5.SetColors(startCol, endCol);
            drift5.SetLifeTime(0.12f);
            drift5.SetSizes(new Vector2(0, 0), new Vector2(128, 128));
            drift5.SetName("SpawnLeft");
            m_stockBehaviours.Add(drift5);

            UIWidgetBehaviour drift6 = new UIWidgetBehaviour();
            // positional stuff
            drift6.SetPos(new Vector2(600.0f, 500.0f),
                          new Vector2(400.0f, 300.0f));

            startCol = new Color(1.0f, 1.0f, 1.0f, 0.0f);
            endCol = new Color(1.0f, 1.0f, 1.0f, 0.5f);
            drift6.SetColors(startCol, endCol);
            drift6.SetLifeTime(0.12f);
            drift6.SetSizes(new Vector2(0, 0), new Vector2(128, 128));
            drift6.SetName("SpawnTopLeft");
            m_stockBehaviours.Add(drift6);



            // From here the templates call SetAbsPos(false, offset) with a single vector instead
            // of SetPos's start and end pair. DriftUp keeps a 128x128 size and fades from opaque
            // to transparent over 3 s with offset (0, -200); negative Y is up the screen.
            UIWidgetBehaviour drift1 = new UIWidgetBehaviour();
            // positional stuff
            drift1.SetAbsPos(false, new Vector2(0.0f, -200.0f));

			startCol = new Color(1.0f, 1.0f, 1.0f, 1.0f);
			endCol = new Color(1.0f, 1.0f, 1.0f, 0.0f);
			
            drift1.SetColors(startCol, endCol);
            drift1.SetLifeTime(3.0f);
            drift1.SetSizes(new Vector2(128, 128), new Vector2(128, 128));
            drift1.SetName("DriftUp");
			
            m_stockBehaviours.Add(drift1);

			
            // DriftTopRight matches DriftUp except for its offset of (200, -200).
            UIWidgetBehaviour drift0 = new UIWidgetBehaviour();
            // positional stuff
            drift0.SetAbsPos(false, new Vector2(200.0f, -200.0f));

			startCol = new Color(1.0f, 1.0f, 1.0f, 1.0f);
			endCol = new Color(1.0f, 1.0f, 1.0f, 0.0f);
			
            drift0.SetColors(startCol, endCol);
            drift0.SetLifeTime(3.0f);
            drift0.SetSizes(new Vector2(128, 128), new Vector2(128, 128));
            drift0.SetName("DriftTopRight");
			
            m_stockBehaviours.Add(drift0);


            
            // DoNothingASec has zero offset and fully transparent black colours for 0.5 s. Trigger
            // methods put it first in a widget's chain, once for kDelayedMessage and twice for
            // kMessageMultiplier.
            UIWidgetBehaviour drift01 = new UIWidgetBehaviour();
            // positional stuff
            drift01.SetAbsPos(false, new Vector2(0.0f, 0.0f));

			startCol = new Color(0.0f, 0.0f, 0.0f, 0.0f);
			endCol = new Color(0.0f, 0.0f, 0.0f, 0.0f);
			
            drift01.SetColors(startCol, endCol);
            drift01.SetLifeTime(0.5f);
            drift01.SetSizes(new Vector2(128, 128), new Vector2(128, 128));
            drift01.SetName("DoNothingASec");
			
            m_stockBehaviours.Add(drift01);

            // behaviour modifier pass mark
            UIWidgetBehaviour drift8 = new UIWidgetBehaviour();
            // positional stuff
            drift8.SetAbsPos(false, new Vector2(0.0f, 0.0f));

            // PassToBehMod keeps a constant half alpha and zero offset for 2 s.
            startCol = new Color(1.0f, 1.0f, 1.0f, 0.5f);
            endCol = new Color(1.0f, 1.0f, 1.0f, 0.5f);

            drift8.SetColors(startCol, endCol);
            drift8.SetLifeTime(2.0f);
            drift8.SetSizes(new Vector2(128, 128), new Vector2(128, 128));
            drift8.SetName("PassToBehMod");
            // Only this template sets PassToBMod; Update separately asks each widget's
            // PassToBMod() whether to hand its name to m_widgetCatcher.
            drift8.PassToBMod = true;

            m_stockBehaviours.Add(drift8);


            // The FlyOff templates share a 0.2 s life, fade from alpha 0.5 to 0 and shrink from
            // 128 to 0. They differ only in offset, 400 pixels along each axis they move on; for
            // example FlyOffTopRight uses (400, -400) and FlyOffLeft uses (-400, 0).
            UIWidgetBehaviour drift7 = new UIWidgetBehaviour();
            // positional stuff
            drift7.SetAbsPos(false, new Vector2(400.0f, -400.0f));

            startCol = new Color(1.0f, 1.0f, 1.0f, 0.5f);
            endCol = new Color(1.0f, 1.0f, 1.0f, 0.0f);

            drift7.SetColors(startCol, endCol);
            drift7.SetLifeTime(0.2f);
            drift7.SetSizes(new Vector2(128, 128), new Vector2(0, 0));
            drift7.SetName("FlyOffTopRight");

            m_stockBehaviours.Add(drift7);

            UIWidgetBehaviour drift9 = new UIWidgetBehaviour();
            // positional stuff
            drift9.SetAbsPos(false, new Vector2(-400.0f, -400.0f));

            startCol = new Color(1.0f, 1.0f, 1.0f, 0.5f);
            endCol = new Color(1.0f, 1.0f, 1.0f, 0.0f);

            drift9.SetColors(startCol, endCol);
            drift9.SetLifeTime(0.2f);
            drift9.SetSizes(new Vector2(128, 128), new Vector2(0, 0));
            drift9.SetName("FlyOffTopLeft");

            m_stockBehaviours.Add(drift9);


            UIWidgetBehaviour drift10 = new UIWidgetBehaviour();
            // positional stuff
            drift10.SetAbsPos(false, new Vector2(0.0f, -400.0f));

            startCol = new Color(1.0f, 1.0f, 1.0f, 0.5f);
            endCol = new Color(1.0f, 1.0f, 1.0f, 0.0f);

            drift10.SetColors(startCol, endCol);
            drift10.SetLifeTime(0.2f);
            drift10.SetSizes(new Vector2(128, 128), new Vector2(0, 0));
            drift10.SetName("FlyOffTopCentre");

            m_stockBehaviours.Add(drift10);





            UIWidgetBehaviour drift11 = new UIWidgetBehaviour();
            // positional stuff
            drift11.SetAbsPos(false, new Vector2(-400.0f, 0.0f));

            startCol = new Color(1.0f, 1.0f, 1.0f, 0.5f);
            endCol = new Color(1.0f, 1.0f, 1.0f, 0.0f);

            drift11.SetColors(startCol, endCol);
            drift11.SetLifeTime(0.2f);
            drift11.SetSizes(new Vector2(128, 128), new Vector2(0, 0));
            drift11.SetName("FlyOffLeft");

            m_stockBehaviours.Add(drift11);


            UIWidgetBehaviour drift12 = new UIWidgetBehaviour();
            // positional stuff
            drift12.SetAbsPos(false, new Vector2(400.0f, 0.0f));

            startCol = new Color(1.0f, 1.0f, 1.0f, 0.5f);
            endCol = new Color(1.0f, 1.0f, 1.0f, 0.0f);

            drift12.SetColors(startCol, endCol);
            drift12.SetLifeTime(0.2f);
            drift12.SetSizes(new Vector2(128, 128), new Vector2(0, 0));
            drift12.SetName("FlyOffRight");

            
            m_stockBehaviours.Add(drift12);
            
            
            
        }
        
        
        /// <summary>
        /// Setup method to add a desired list of widgets' textures
        /// </summary>
        /// <param name="content">
        /// The ContentManager object with which to load textures
        /// </param>
        public void SetupWidgets(ContentManager content)
        {
            
            // setup the default behaviour
            m_defaultBehavior = new UIWidgetBehaviour();
            // The text table is created here rather than in the constructor, so every trigger
            // method depends on this call having run.
            m_blingText = new BEText("bling.txt");

            
            // positional stuff
            m_defaultBehavior.SetPos(new Vector2(0.0f, 0.0f),
                                   new Vector2(0.0f, 0.0f));

            Color startCol = new Color(1.0f, 1.0f, 1.0f, 0.0f);
            Color endCol = new Color(1.0f, 1.0f, 1.0f, 0.0f);
            m_defaultBehavior.SetColors(startCol, endCol);
            m_defaultBehavior.SetLifeTime(5.0f);
            m_defaultBehavior.SetSizes(new Vector2(0, 0), new Vector2(0, 0));


            // add each widget behaviour in order of creation - texture 1 = 1st behaviour
            m_widgetsTextures.Add(content.Load<Texture2D>(@"Textures/UI/InGameHUD/white"));
            // ContentManager.Load throws if an asset cannot be found, so each listed path must
            // exist in the built content; repeated loads of the same name come from the manager's
            // cache.
            m_widgetsTextures.Add(content.Load<Texture2D>(@"Textures/UI/InGameHUD/Player_BlockedEnemy"));
            m_widgetsTextures.Add(content.Load<Texture2D>(@"Textures/UI/InGameHUD/Player_Explode"));
            m_widgetsTextures.Add(content.Load<Texture2D>(@"Textures/UI/InGameHUD/Player_KIA"));
            m_widgetsTextures.Add(content.Load<Texture2D>(@"Textures/UI/InGameHUD/Player_PlayerExplosionDeath"));
            m_widgetsTextures.Add(content.Load<Texture2D>(@"Textures/UI/InGameHUD/Player_Powerup_ChainAttack"));
            m_widgetsTextures.Add(content.Load<Texture2D>(@"Textures/UI/InGameHUD/Player_Powerup_Firesword"));
            m_widgetsTextures.Add(content.Load<Texture2D>(@"Textures/UI/InGameHUD/Player_Powerup_Shield"));
            m_widgetsTextures.Add(content.Load<Texture2D>(@"Textures/UI/InGameHUD/Player_Powerup_Stealth"));
            m_widgetsTextures.Add(content.Load<Texture2D>(@"Textures/UI/InGameHUD/Player_Repelled and Blocked"));

            // Stock behaviours are built last, after m_defaultBehavior exists; this call replaces
            // any earlier set.
            SetupStockBehaviours();
        }


        public void TriggerBling(BlingType bling, uint newValue)
        {
            // The POINT text is looked up before the switch, so it is read even for unsupported
            // types, which then return without adding a widget.
            String tempText = m_blingText["POINT"];

            switch (bling)
            {
                case BlingType.kFrag:
                    {
                        UIWidget widget = new UIWidget();
                        widget.SetTexture(null);

                        // Chain: a 0.5 s DoNothingASec, then SpawnTopCentre, then DriftUp, each
                        // built fresh from its template.
                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DoNothingASec")));
                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("SpawnTopCentre"))); widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DriftUp")));
                        // Produces the POINT text followed by " +N"; newValue 25 gives text ending
                        // in " +25".
                        widget.Text = tempText + " +" + newValue.ToString();
                        m_blingWidgets.Add(widget);

                        return;
                    }

                case BlingType.kKilled:
                    {

                        UIWidget widget = new UIWidget();
                        widget.SetTexture(null);

                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DoNothingASec")));
                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("SpawnTopCentre")));
                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DriftUp")));
                        // Same chain as kFrag but with a minus sign: newValue 25 gives text ending
                        // in " -25". newValue is unsigned, so the sign comes only from the case.
                        widget.Text = tempText + " -" + newValue.ToString();
                        m_blingWidgets.Add(widget);

                        return;
                    }

                default:
                    return;//unsupported types
            }
        }

        ///<summary>
        /// Function to trigger blings for message triggers
        /// </summary>
        public void TriggerBling(BlingType bling, string messageName)
        {
            string temp = m_blingText[messageName];
            // Text wider than the screen, as measured with HudFont, is split once into two
            // widgets; either half may still be wider than the screen.
            if (ScreenManager.HudFont.MeasureString(temp).X > ScreenManager.ScreenWidth)
            {
                // need two centred lines
                int halfish = temp.Length / 2;
                // Scans forward from the middle character to the first space. For "abc def ghi"
                // (11 chars), halfish starts at 5 and stops at 7, giving "abc def" and " ghi"; the
                // second part keeps the leading space. With no space after the middle, halfish
                // reaches Length and the second part is an empty string.
                while (halfish < temp.Length && temp[halfish] != ' ')
                {
                    halfish++;
                }
                // The first half uses the requested type and the second always uses
                // kDelayedMessage, whose chain adds a DoNothingASec step in front.
                TriggerBlingMessage(bling, temp.Substring(0, halfish));
                TriggerBlingMessage(BlingType.kDelayedMessage, temp.Substring(halfish, temp.Length - halfish));
                return;
            }


            // The text fits on one line, so a single widget of the requested type is created.
            TriggerBlingMessage(bling, temp);
        }



        ///<summary>
        /// Function to trigger blings for message triggers
        /// </summary>
        public void TriggerBling(BlingType bling, string messageName, object insert)
        {
            // string formatting for adding stuff to string from dict
            String temp2 = string.Format(m_blingText[messageName], insert);
            // temp2 is the table text with {0} replaced by insert; for example, table text "Wave
            // {0}" with insert 3 gives "Wave 3". string.Format throws FormatException when the
            // text holds a placeholder index above 0 or unbalanced braces. The width check and
            // split below work the same way as in the two-argument overload.
            if (ScreenManager.HudFont.MeasureString(temp2).X > ScreenManager.ScreenWidth)
            {
                // need two centred lines
                int halfish = temp2.Length / 2;
                // Same forward scan to the first space at or after the middle character.
                while (halfish < temp2.Length && temp2[halfish] != ' ')
                {
                    halfish++;
                }
                TriggerBlingMessage(bling, temp2.Substring(0, halfish));
                TriggerBlingMessage(BlingType.kDelayedMessage, temp2.Substring(halfish, temp2.Length - halfish));
                return;
            }


            TriggerBlingMessage(bling, temp2);
        }


        ///<summary>
        /// Function to trigger blings for message triggers
        /// </summary>
        public void TriggerBlingMessage(BlingType bling, string message)
        {
            // Only kMessage, kDelayedMessage and kMessageMultiplier produce a widget and every
            // other type is ignored; this matters because the splitting overloads pass their
            // caller's type straight through for the first half.
            switch (bling)
            {
                case BlingType.kMessage:
                    {
                        UIWidget widget = new UIWidget();
                        // No texture is assigned, so the widget carries only its text.
                        widget.SetTexture(null); widget.SetTexture(null);

                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("SpawnTopCentre")));
                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DriftUp")));
                        widget.Text = message;
                        m_blingWidgets.Add(widget);
                        return;
                    }
                case BlingType.kDelayedMessage:
                    {
                        UIWidget widget = new UIWidget();
                        widget.SetTexture(null); widget.SetTexture(null);

                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DoNothingASec")));
                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("SpawnTopCentre")));
                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DriftUp")));
                        widget.Text = message;
                        m_blingWidgets.Add(widget);
                        return;
                    }
                case BlingType.kMessageMultiplier:
                    {
                        UIWidget widget = new UIWidget();
                        widget.SetTexture(null); widget.SetTexture(null);

                        // Two 0.5 s DoNothingASec steps come before the spawn, one more than
                        // kDelayedMessage uses.
                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DoNothingASec")));
                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DoNothingASec")));
                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("SpawnTopCentre"))); widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DriftUp")));
                        widget.Text = message;
                        m_blingWidgets.Add(widget);
                        return;
                    }
                default:
                    return;//unsupported types
            }


        }

        /// <summary>
        /// Function to trigger blings for message triggers
        /// </summary>
        public void TriggerBling(BlingType bling)
        {
            // Each handled case builds a widget without a texture, gives it the SpawnTopCentre
            // then DriftUp chain and a fixed text key; the cases differ only in that key.
            switch (bling)
            {
                case BlingType.kSuccessfullyBlockedEnemy:
                    {
                        UIWidget widget = new UIWidget();
                        widget.SetTexture(null); widget.SetTexture(null);

                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("SpawnTopCentre"))); widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DriftUp")));
                        widget.Text = m_blingText["BLOCK"];
                        m_blingWidgets.Add(widget);

                        return;
                    }

                case BlingType.kExplode:
                    {

                        UIWidget widget = new UIWidget();
                        widget.SetTexture(null); widget.SetTexture(null);

                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("SpawnTopCentre"))); widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DriftUp")));
                        widget.Text = m_blingText["BANG"];
                        m_blingWidgets.Add(widget);

                        return;
                    }

                case BlingType.kPlayerExplosionDeath:
                    {

                        UIWidget widget = new UIWidget();
                        widget.SetTexture(null); widget.SetTexture(null);

                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("SpawnTopCentre"))); widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DriftUp")));
                        widget.Text = m_blingText["EXDTH"];
                        m_blingWidgets.Add(widget);

                        return;
                    }

                case BlingType.kRepelled:
                    {
                        UIWidget widget = new UIWidget();
                        widget.SetTexture(null); widget.SetTexture(null);

                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("SpawnTopCentre"))); widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DriftUp")));
                        widget.Text = m_blingText["REPEL"];
                        m_blingWidgets.Add(widget);

                        return;
                    }

                case BlingType.kBlocked:
                    {

                        UIWidget widget = new UIWidget();
                        widget.SetTexture(null); widget.SetTexture(null);

                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("SpawnTopCentre"))); widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DriftUp")));
                        widget.Text = m_blingText["BLKD"];
                        m_blingWidgets.Add(widget);

                        return;
                    }

                case BlingType.kPowerupStealth:
                    {

                        UIWidget widget = new UIWidget();
                        widget.SetTexture(null); widget.SetTexture(null);

                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("SpawnTopCentre"))); widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DriftUp")));
                        widget.Text = m_blingText["PUST"];
                        m_blingWidgets.Add(widget);

                        return;
                    }

                case BlingType.kPowerupFlameSword:
                    {

                        UIWidget widget = new UIWidget();
                        widget.SetTexture(null);

                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("SpawnTopCentre"))); widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DriftUp")));
                        widget.Text = m_blingText["PUFL"];
                        m_blingWidgets.Add(widget);
                        return;
                    }

                case BlingType.kPowerupShield:
                    {

                        UIWidget widget = new UIWidget();
                        widget.SetTexture(null);

                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("SpawnTopCentre"))); widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DriftUp")));
                        widget.Text = m_blingText["PUSH"];
                        m_blingWidgets.Add(widget);

                        return;
                    }

                case BlingType.kPowerupChainDetonation:
                    {

                        UIWidget widget = new UIWidget();
                        widget.SetTexture(null);

                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("SpawnTopCentre"))); widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DriftUp")));
                        widget.Text = m_blingText["PUCH"];
                        m_blingWidgets.Add(widget);
                        return;
                    }

                case BlingType.kPowerupUnlock:
                    {

                        UIWidget widget = new UIWidget();
                        widget.SetTexture(null);

                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("SpawnTopCentre"))); widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DriftUp")));
                        widget.Text = m_blingText["PUUL"];
                        m_blingWidgets.Add(widget);

                        return;
                    }

                case BlingType.kPowerupDoubleExplosion:
                    {
                        UIWidget widget = new UIWidget();
                        widget.SetTexture(null);

                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("SpawnTopCentre"))); widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DriftUp")));
                        widget.Text = m_blingText["PUDE"];
                        m_blingWidgets.Add(widget);

                        return;
                    }

                case BlingType.kPowerupBig:
                    {
                        //full line cannot draw
                        UIWidget widget = new UIWidget();
                        widget.SetTexture(null);
                        widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("SpawnTopCentre"))); widget.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DriftUp")));
                        widget.Text = m_blingText["PUBIG1"];
                        m_blingWidgets.Add(widget);

                        // Second line of kPowerupBig: PUBIG2 with a leading DoNothingASec, the
                        // same chain that kDelayedMessage uses.
                        UIWidget widget2 = new UIWidget();
                        widget2.SetTexture(null); widget2.SetTexture(null);

                        widget2.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DoNothingASec")));
                        widget2.AddBehaviour(new UIWidgetBehaviour(GetBehavior("SpawnTopCentre"))); widget2.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DriftUp")));
                        widget2.Text = m_blingText["PUBIG2"];

                        m_blingWidgets.Add(widget2);

                        return;
                    }




                // These types are matched explicitly so they add nothing here instead of falling
                // into default.
                case BlingType.kFrag:
                    break;
                case BlingType.kChainAttack:
                    break;
                case BlingType.kFireSword:
                    break;
                case BlingType.kShield:
                    break;
                case BlingType.kStealth:
                    break;
                default:
                    // Any type not listed above gets a widget with no text set and the
                    // SpawnTopRight, DriftUp, FlyOffTopRight chain.
                    UIWidget widget3 = new UIWidget();
                    widget3.SetTexture(null);

                    widget3.AddBehaviour(new UIWidgetBehaviour(GetBehavior("SpawnTopRight"))); widget3.AddBehaviour(new UIWidgetBehaviour(GetBehavior("DriftUp")));
                    widget3.AddBehaviour(new UIWidgetBehaviour(GetBehavior("FlyOffTopRight")));
                    m_blingWidgets.Add(widget3);
                    break;
            }


        }

        public void TriggerKillBling()
        {
        }
        

        public void Update()
        {
			// Dead widgets are removed in the same pass that updates the live ones.
			for(int i = 0; i < m_blingWidgets.Count; i++)
			{
				if (m_blingWidgets[i].IsAlive() )
				{
                    // A widget whose PassToBMod() is true registers its Name with m_widgetCatcher
                    // before it updates; both branches update the widget once.
                    if (m_blingWidgets[i].PassToBMod())
                    {
                        m_widgetCatcher.AddWidgetBehMod(m_blingWidgets[i].Name);
                        m_blingWidgets[i].Update();
                    }
                    else
                    {
                        m_blingWidgets[i].Update();
                    }

				}
				else
				{
					m_blingWidgets.RemoveAt(i);
				}
			}

            // Overlap sorting runs after the normal update so it acts on this frame's positions,
            // and the catcher is updated last with the pruned list.
            SortOverlaps();

            m_widgetCatcher.Update(m_blingWidgets);
        }

        /// <summary>
        /// Function to sort out overlap behaviour of all bling widgets
        /// </summary>
        public void SortOverlaps()
		{
            // Each unordered pair is checked once (j starts at i and i == j is skipped), so the
            // cost grows with the square of the live widget count.
            for (int i = 0; i < m_blingWidgets.Count; i++)
            {
                for (int j = i; j < m_blingWidgets.Count; j++)
                {
                    if (i != j)
                    {
                        // The later widget of each pair has its collision flag reset to false
                        // before the test.
                        m_blingWidgets[j].m_collideTest = false;
                        if (TestForOverlap(m_blingWidgets[i], m_blingWidgets[j]))
                        {
                            int maxLoops = 3;
                            int loops = 0;
                            int forced = -1;

                            // Picks the widget with the smaller Y, which is higher on screen, to
                            // move; on equal Y widget i is chosen. With i at Y 300 and j at Y 250,
                            // j is forced.
                            if (m_blingWidgets[i].m_pos2D.Y > m_blingWidgets[j].m_pos2D.Y)
                            {
                                forced = j;
                            }
                            else
                            {
                                forced = i;
                            }

                            // Each extra Update advances the forced widget through its behaviours
                            // again in this frame. The test runs before every pass, and the loop
                            // stops after at most four extra updates (loops reaching 4 exceeds
                            // maxLoops 3) even if the pair still overlaps.
                            while (TestForOverlap(m_blingWidgets[i], m_blingWidgets[j]))
                            {
                                m_blingWidgets[forced].Update();

                                loops++;
                                if (loops > maxLoops)
                                {
                                    break;
                                }
                            }

                        }
                    }
                }
            }
		}
		
		
		bool TestForOverlap(UIWidget bling1, UIWidget bling2)
		{
            // A widget still at exactly (0, 0) is treated as not yet positioned and never counts
            // as overlapping.
            if (bling1.m_pos2D == Vector2.Zero || bling2.m_pos2D == Vector2.Zero)
			{
				return false;
			}
			
			
			//get proper values for underlying screen height and width
            float tmpScreenWid, tmpScreenHei;


            // Scale factors from a base resolution to the current screen: 1280x800 in widescreen
            // mode, 1024x768 otherwise. At 1920x1200 in widescreen mode both factors are 1.5.
            if (Global.devData.wideScreen.active)
            {
                tmpScreenWid = ScreenManager.ScreenWidth / 1280.0f;
                tmpScreenHei = ScreenManager.ScreenHeight / 800.0f;

            }
            else
            {
                tmpScreenWid = ScreenManager.ScreenWidth / 1024.0f;
                tmpScreenHei = ScreenManager.ScreenHeight / 768.0f;
            }

			
            // Each box starts at the widget's X, spans the scaled text width, and vertically
            // covers only the lower half of the scaled text height. Example: text measuring 200x40
            // at scale 1.5 and position (100, 300) gives the rectangle (100, 330, 300, 30).
            Rectangle rect1;
            Vector2 tmpText = ScreenManager.HudFont.MeasureString(bling1.Text); 
            rect1.X = (int)bling1.m_pos2D.X;
			rect1.Y = (int)bling1.m_pos2D.Y + (int)((float)tmpText.Y * 0.5f * tmpScreenHei);
            
			rect1.Width = (int)((float)tmpText.X * tmpScreenWid);
            rect1.Height = (int)((float)tmpText.Y * 0.5f * tmpScreenHei);

			
            Rectangle rect2;
            Vector2 tmpText2 = ScreenManager.HudFont.MeasureString(bling2.Text); 
            rect2.X = (int)bling2.m_pos2D.X;
			rect2.Y = (int)bling2.m_pos2D.Y + (int)((float)tmpText2.Y*  0.5f * tmpScreenHei);
            rect2.Width = (int)((float)tmpText2.X * tmpScreenWid);
            rect2.Height = (int)((float)tmpText2.Y * 0.5f * tmpScreenHei);

			
			// Rectangle.Intersects needs an overlap with positive area, so boxes that only share
			// an edge do not count as hitting.
			bool rectHit = rect1.Intersects(rect2);
			
			return rectHit;
		}
		

        public void Draw()
        {
			// Widgets are drawn in list order, so later triggers are drawn after earlier ones.
			for(int i = 0; i < m_blingWidgets.Count; i++)
			{
                m_blingWidgets[i].Draw();

			}
        }

        public void ClearBling()
        {
            // Drops every pop-up at once; m_widgetCatcher and the stock behaviours are left
            // unchanged.
            m_blingWidgets.Clear();
        }

    } //UI Widget Manager class
} //namespace
