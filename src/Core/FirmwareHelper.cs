/*
 * Finds firmware image files in an fws folder beside the executable; the static constructor
 * creates the folder when it is missing. Files are matched by name as model_fwtype_*.bin and
 * ranked by descending name, so the greatest name is returned. FPGA images also need the device's
 * extra information, because their names carry an id and a mask that must match the device's FPGA
 * ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Mirorel.Enterprise;
using Mirorel.KC501.Studio.Protocols;

namespace Mirorel.KC501.Studio.Core
{
    public class FirmwareHelper
    {
        private static string rootdir;
        static FirmwareHelper()
        {
            rootdir = Path.Combine(Localizer.GetExePath(), "fws");
            if (!Directory.Exists(rootdir))
            {
                Directory.CreateDirectory(rootdir);
            }
        }
        public static string FindFirmware(byte model, byte fwtype, ExtraDeviceInfo extraInfo)
        {
            var matchingnames = string.Format("{0}_{1}_*.bin", model, fwtype);
            var fws = Directory.GetFiles(rootdir, matchingnames, SearchOption.TopDirectoryOnly);
            if (fws.Length == 0)
            {
                return null;
            }
            // The descending sort decides the result: the first entry left at the end is returned.
            fws = (from item in fws orderby item descending select item).ToArray();
            if (fwtype == KC501Message.OTA_FPGA && extraInfo == null)
            {
                return null;
            }
            // A file needs at least five '_' parts: the third is its id and the fourth its mask,
            // both converted by HexStringToByteArray. It matches when the device ID value ANDed
            // with the mask equals the id; for example, mask 0xFFFF0000 and id 0x12340000 accept
            // 0x12340000 through 0x1234FFFF.
            if (fwtype == KC501Message.OTA_FPGA && extraInfo != null)
            {
                List<string> mllist = new List<string>();
                uint fpgaid = HelperRoutines.ByteArray2UInt(HelperRoutines.HexStringToByteArray(extraInfo.FPGAID, "", "", false), 0, false);
                for(int i = 0; i < fws.Length; i++)
                {
                    string fn = Path.GetFileNameWithoutExtension(fws[i]);
                    var ps = fn.Split('_');
                    if (ps.Length >= 5)
                    {
                        string fpgaidstr = ps[2];
                        string mask = ps[3];
                        uint idv = HelperRoutines.ByteArray2UInt(HelperRoutines.HexStringToByteArray(fpgaidstr, "", "", false), 0, true);
                        uint maskv = HelperRoutines.ByteArray2UInt(HelperRoutines.HexStringToByteArray(mask, "", "", false), 0, true);
                        if ((fpgaid & maskv) == idv)
                        {
                            mllist.Add(fws[i]);
                        }
                    }
                }
                if (mllist.Count > 0)
                {
                    fws = (from item in mllist orderby item descending select item).ToArray();
                }
                else
                {
                    return null;
                }
            }
            return fws[0];
        }

        /// <summary>
        /// Lists all FPGA images for model, greatest name first, with no FPGA ID matching. Returns
        /// null when there are none.
        /// </summary>
        public static string[] FindFPGAFirmwares(byte model)
        {
            var matchingnames = string.Format("{0}_{1}_*.bin", model, KC501Message.OTA_FPGA);
            var fws = Directory.GetFiles(rootdir, matchingnames, SearchOption.TopDirectoryOnly);
            if (fws.Length == 0)
            {
                return null;
            }
            fws = (from item in fws orderby item descending select item).ToArray();
            return fws;
        }
    }
}
