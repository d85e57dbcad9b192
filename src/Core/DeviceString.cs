/*
 * Turns device text into a formatted message. Parse splits a device string at its double quotes.
 * The part before the first quote becomes Text, and a resource id marked by '#' is replaced by its
 * localized text when a key script is loaded. The comma-separated part after that quote becomes
 * Parameters. ToFormatString then rewrites the printf-style %d and %02X markers in Text as
 * numbered {n} placeholders and fills them from Parameters with string.Format.
 */
using System;

namespace Mirorel.KC501.Studio.Core
{
    public class DeviceString
    {
        public string ResID { get; set; }
        public string Text { get; set; }        
        public string[] Parameters { get; set; }

        /// <summary>
        /// Rewrites the Text property itself, so after the first call Text holds {n} placeholders
        /// and later calls find no markers to convert. The placeholder number counts every '%' met
        /// so far, converted or not: "50% %d" becomes "50% {1}" and needs two parameters.
        /// </summary>
        public string ToFormatString()
        {
            if (string.IsNullOrEmpty(Text))
                return null;
            int indexOfFormat = 0;
            int startIndex = 0;
            int indexOfParams = -1;
            while (true)
            {
                // Example: "a%d b%02X" gives "a{0} b%02X" on the first pass and "a{0} b{1}" on the
                // second, after which no '%' is left and the loop ends.
                indexOfFormat = Text.IndexOf("%", startIndex);
                indexOfParams++;
                if (indexOfFormat > -1)
                {
                    // A '%' that ends the text is kept as it is.
                    string format = indexOfFormat + 1 < Text.Length ? Text.Substring(indexOfFormat+1, 1) : "";
                    switch (format)
                    {
                        case "d":
                            Text = Text.Substring(0, indexOfFormat) + "{" + indexOfParams + "}" + Text.Substring(indexOfFormat + 2);
                            startIndex = Text.IndexOf("%", indexOfFormat + 2);
                            break;
                        case "0":
                            if (Text.Substring(indexOfFormat+1).StartsWith("02X", StringComparison.Ordinal))
                            {
                                Text = Text.Substring(0, indexOfFormat) + "{" + indexOfParams + "}" +Text.Substring(indexOfFormat + 4);
                                // The search goes on after the placeholder, so a skipped '%' before it
                                // is not counted again.
                                startIndex = Text.IndexOf("%", indexOfFormat + 2);
                            }
                            else
                            {
                                startIndex = indexOfFormat + 1;
                            }
                            break;
                        default:
                            startIndex = indexOfFormat + 1;
                            break;
                    }
                    // A start of -1 means no '%' follows the placeholder just written, so nothing
                    // is left to scan.
                    if (startIndex == -1)
                        break;
                }
                else
                {
                    break;
                }
            }

            // Text without parameters is formatted with none; a {n} placeholder left without its
            // parameter makes string.Format throw.
            return string.Format(Text,Parameters ?? new string[0]);
        }

        /// <summary>
        /// The first two characters are skipped and the third selects the kind, with '#' meaning
        /// the text before the first quote starts with a resource id. The string must be at least
        /// three characters long for the Substring calls.
        /// </summary>
        public static DeviceString Parse(string devString,AppContext context)
        {
            if (string.IsNullOrEmpty(devString)) return null;
            string command = devString.Substring(2, 1);            
            DeviceString strOut = new DeviceString();
            bool isResText = command == "#";
            string[] parts = devString.Substring(2, devString.Length - 2).Split('"');
            if (isResText)
            {
                // The id runs from after the '#' up to the first '%': "ab#Greet%d\"7" gives parts
                // "#Greet%d" and "7", ResID "Greet", Text "Greet%d" with "Greet" replaced by its
                // localized text, and Parameters ["7"].
                int index = parts[0].IndexOf('%');
                if (index > 0)
                {
                    strOut.ResID = parts[0].Substring(1, index-1);
                }
                else
                {
                    strOut.ResID = parts[0].Substring(1);
                }
                
                // Without a key script's texts the id stays as it is.
                string transtext = strOut.ResID;
                FunctionLocalizer.Localize(context, (lm) =>
                {
                    transtext = lm.Text(strOut.ResID);
                });
                strOut.Text = parts[0].Substring(1).Replace(strOut.ResID, transtext);
                
            }
            else
            {
                // Here the command character stays as the first character of Text, since parts[0]
                // starts at it.
                strOut.Text = parts[0];                                
            }
            if (parts.Length > 1)
            {
                // Only the part between the first and second quotes is read. Empty items from
                // doubled commas are dropped, and a string with no quote leaves Parameters null.
                parts = parts[1].Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                strOut.Parameters = new string[parts.Length];
                for (int i = 0; i < parts.Length; i++)
                {
                    strOut.Parameters[i] = parts[i];
                }
            }
            
            return strOut;
        } 
    }
}
