/*
 * Reads settings.json from the application's base directory into a ConfigureReadWrite, builds an
 * RWBankInfo from it and runs ReadLoop with Display as the callback, then prints every configured
 * field. If there are Name=Value arguments, each one replaces the named entry's Value, and
 * UpdateWriteContent followed by WriteLoop sends the changes before the values are printed again.
 * The exit code is 0 on success or when there is nothing to apply. It is 1 when the read gives up,
 * the write fails or an exception occurs, and 2 for an unknown or malformed argument. The static
 * prompts counter is shared with Display and reset before each loop, so each loop gets its own
 * prompt allowance.
 */
using System;
using System.IO;
using NfcReadWrite.JsonConfigure;
using NfcReadWrite.NfcHandle;
using Newtonsoft.Json;

namespace ReadWrite
{
    /// <summary>
    /// Reads a driver's settings from its tag, prints them, applies Name=Value arguments and
    /// writes them back.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Display keeps answering true while prompts is at most 3, so the fourth "Please" message
        /// in one loop makes it return false.
        /// </summary>
        private const int MaxPrompts = 3;

        /// <summary>
        /// Counts the "Please" messages seen in the current loop; Main sets it back to 0 before
        /// each loop.
        /// </summary>
        private static int prompts;

        public static int Main(string[] args)
        {
            try
            {
                string settings = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json"));
                ConfigureReadWrite cw = JsonConvert.DeserializeObject<ConfigureReadWrite>(settings);
                RWBankInfo rw = new RWBankInfo(cw);
                prompts = 0;
                // A false result ends the run with exit code 1 before anything is printed or
                // written.
                if (!rw.ReadLoop(Display))
                {
                    Console.WriteLine("No driver answered: gave up.");
                    return 1;
                }
                // Entries of type ushort, short, byte and string now hold what the tag holds
                // instead of their JSON values, so unedited fields carry the tag's values forward.
                PrintValues(rw, cw);
                if (args.Length == 0)
                {
                    return 0;
                }
                foreach (string arg in args)
                {
                    // Splitting at most once keeps any later '=' in the value, so "Label=a=b"
                    // gives "Label" and "a=b". An argument with no '=' gives a single element.
                    string[] pair = arg.Split('=', 2);
                    HandleRWContent content = rw.GetHandleRWContent(pair[0]);
                    // The lookup runs before the length check, so a bare "Speed" finds its entry
                    // but is still rejected. Returning 2 here skips the write, so arguments
                    // accepted earlier never reach the tag.
                    if (content == null || pair.Length != 2)
                    {
                        Console.WriteLine("Unknown setting: " + arg);
                        return 2;
                    }
                    // Only the Value text changes here; the tag is not touched until WriteLoop.
                    content.Value = pair[1];
                }
                rw.UpdateWriteContent(cw);
                // The write loop starts with its own three-prompt allowance, whatever the read
                // loop used.
                prompts = 0;
                RWBankInfo.WriteResult result = rw.WriteLoop(Display);
                Console.WriteLine("Write: " + result);
                // Only Fail is an error; other results such as OK or NoChange go on to the final
                // print.
                if (result == RWBankInfo.WriteResult.Fail)
                {
                    return 1;
                }
                PrintValues(rw, cw);
                return 0;
            }
            catch (Exception e)
            {
                // Any failure, such as a missing settings.json or invalid JSON, is reduced to its
                // message and exit code 1.
                Console.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Prints the library's messages and gives up after a few prompts to place the driver.
        /// </summary>
        private static bool Display(string message, int progress)
        {
            // A null message continues the loop without being printed or counted.
            if (message == null)
            {
                return true;
            }
            Console.WriteLine(message);
            // Only messages that begin with "Please" count toward the limit. Other messages are
            // printed and never stop the loop.
            if (message.StartsWith("Please"))
            {
                prompts++;
            }
            return prompts <= MaxPrompts;
        }

        /// <summary>
        /// Sets each entry's Value to what the tag holds for it and prints it.
        /// </summary>
        private static void PrintValues(RWBankInfo rw, ConfigureReadWrite cw)
        {
            foreach (HandleRWContent content in cw.WriteReadArray)
            {
                // The match ignores case. Types such as "bit", "int", "byte array" or "Boolean"
                // match no case and are printed with the Value they already had.
                switch (content.Type.ToLower())
                {
                    case "ushort":
                        content.Value = rw.ReadUInt16Value(content.Name).ToString();
                        break;
                    case "short":
                        content.Value = rw.ReadInt16Value(content.Name).ToString();
                        break;
                    case "byte":
                        content.Value = rw.ReadByteValue(content.Name).ToString();
                        break;
                    case "string":
                        // String fields are read using the Length given in the configuration.
                        content.Value = rw.ReadStringValue(content.Name, content.Length);
                        break;
                }
                Console.WriteLine(content.Name + " = " + content.Value);
            }
        }
    }
}
