/*
 * Loads developer settings from a fixed binary file into Global.devData; if the file is absent,
 * default settings are created and written out so the next load finds them.
 */
using System.IO;

namespace FenmeNia.IO
{
    public static class DevMenuState
    {
        public static void LoadVariables()
        {
            try
            {
                using (FileStream readStream = new FileStream("Content/UserSettings.bin", FileMode.Open))
                {
                    BinaryReader reader = new BinaryReader(readStream);
                    Global.devData = DevData.LoadFromFile(reader);
                }
            }
            catch (FileNotFoundException)
            {
                // Must come before SaveVariables, which writes whatever Global.devData holds, so
                // the defaults become the file's contents.
                Global.devData = new DevData();
                SaveVariables();
            }
        }
        public static void SaveVariables()
        {
            // FileMode.Create replaces any existing file rather than appending.
            using (FileStream saveStream = new FileStream("Content/UserSettings.bin", FileMode.Create))
            {
                BinaryWriter writer = new BinaryWriter(saveStream);
                Global.devData.SaveToFile(writer);
            }
        }
    }
}
