/*
 * Shows an out-of-date notice and, depending on whether a particular install file exists in the
 * working directory, either offers to run an updater or tells the player to update through Steam.
 * Running the updater writes a Windows batch script, starts it and exits the game. The script
 * grants the current user full rights over the game folder, syncs files into it with rsync,
 * relaunches the game and deletes itself. Cancel returns to the login screen.
 */
using System;
using System.IO;
using System.Diagnostics;

using Microsoft.Xna.Framework;

using FenmeNia;
using FenmeNia.Graphics.UI;
using FenmeNia.IO;
using FenmeNia.ScreenSystem;

namespace PlainSight
{
    public class UpdaterScreen : BaseListMenuScreen
    {
        public UpdaterScreen()
            : base(true)
        {
            fadeCentre = false;
        }

        public override void LoadContent()
        {
            base.LoadContent();
            Vector2 currentPos = startPos;

            // Text starts a quarter of the screen width in and wraps within half the width, so it
            // is centred; at 1280 wide it starts at 320 and spans 640.
            currentPos.X = ScreenManager.ScreenWidth >> 2;
            currentPos.Y = currentPos.Y +
                        ScreenManager.TextFont.LineSpacing * 3;

            TextObject updaterTitle;
            // If the install file is missing, the updater path is used; if it is present, the
            // Steam message is shown with no OK button.
            bool runUpdater=!File.Exists("49900_install.vdf");
            if (runUpdater)
            {
                updaterTitle = new TextObject(
                    "This version of Plain Sight is out of date, click OK to run the Updater or download the new version from http://www.game-updates.example",
                     new Rectangle((int)currentPos.X, (int)currentPos.Y, ScreenManager.ScreenWidth >> 1,
                                   ScreenManager.TextFont.LineSpacing), true);
            }
            else
            {
                updaterTitle = new TextObject(
                    "This version of Plain Sight is out of date, please quit the game and update via Steam (you may need to restart steam)",
                    
                     new Rectangle((int)currentPos.X, (int)currentPos.Y, ScreenManager.ScreenWidth >> 1,
                                   ScreenManager.TextFont.LineSpacing), true);
            }
            menuTitles.Add(updaterTitle);

            // Buttons go one and a half lines below the wrapped text's actual bottom, so a longer
            // message pushes them down.
            currentPos.Y = updaterTitle.Region.Bottom + ScreenManager.TextFont.LineSpacing * 1.5f;
            TriggerObject cancelButton = new TriggerObject(Global.m_UIText["Cancel"], currentPos, ButtonTypes.Normal);
            cancelButton.triggerFired += Back;
            TriggerObject okButton=null;
            if (runUpdater)
            {
                // OK is placed one line height to the right of Cancel, and Cancel keeps the same
                // position whether or not OK exists.
                currentPos.X = currentPos.X + cancelButton.Region.Width + ScreenManager.TextFont.LineSpacing;
                okButton = new TriggerObject(Global.m_UIText["OK"], currentPos, ButtonTypes.Normal);
                okButton.triggerFired += Updater;
                menuItems.Add(okButton);
            }
            
            // When OK exists it is added before Cancel, so it comes first in the item order.
            menuItems.Add(cancelButton);
        }

        private void Updater(object sender, EventArgs args)
        {
            try
            {
                string directory=Directory.GetCurrentDirectory();
                string outFile=directory + "\\Updater\\cwRsync\\cwRsync.cmd";
                // Converts the path to rsync's /cygdrive form: backslashes become slashes and the
                // colon is dropped, so C:\Games\PS becomes /cygdrive/C/Games/PS.
                string convertedDir=directory.Replace('\\','/');

                convertedDir=convertedDir.Replace(":","");
                using (FileStream stream = new FileStream(outFile, FileMode.Create))
                {
                    TextWriter rSync;
                    rSync=new StreamWriter(stream);
                    rSync.WriteLine("@ECHO OFF");
                    // Grants the current domain user full control of the install directory,
                    // inherited by all of its files and subfolders.
                    rSync.WriteLine("icacls.exe \""+directory+"\" /grant \""+Environment.UserDomainName+"\\"+Environment.UserName+":(OI)(CI)F\" /T");
                    rSync.WriteLine("SETLOCAL");
                    // The script's first and second arguments become the rsync source and the
                    // RSYNC_PASSWORD value; both come from the master client's version response,
                    // which is passed as the argument string.
                    rSync.WriteLine("SET RSYNC_PASSWORD=%2");
                    rSync.WriteLine("cd \""+directory+"\\Updater\\cwRsync\\BIN\"");
                    rSync.WriteLine("rsync -rv --progress %1 \"/cygdrive/"+ convertedDir +"\"");
                    rSync.WriteLine("cd \""+ directory + "\"");
                    rSync.WriteLine("start PlainSight.exe");
                    // After relaunching the game, the script deletes itself through %0.
                    rSync.WriteLine("del %0");
                    rSync.Close();
                }
                ProcessStartInfo startInfo = new ProcessStartInfo(outFile, NetManager.Instance.MasterClient.m_versionResponse);
                Process.Start(startInfo);
            }
            catch (Exception e)
            {
                PSLog.Info("Error Updating: " + e.ToString());
            }
            finally
            {
                // The finally block exits the game both when the script started and when an error
                // was logged.
                NetManager.Instance.HardExit();
                this.ParentScreenManager.Game.Exit();
            }
        }

        /// <summary>
        /// Backs to the login screen
        /// </summary>
        public override void BackScreen()
        {
            // Removes this screen and adds a new login screen.
            ParentScreenManager.RemoveScreen(this, true);
            ParentScreenManager.AddScreen(new LoginScreen());
        }

        void Back(object sender, EventArgs e)
        {
            BackScreen();
        }
    }
}
