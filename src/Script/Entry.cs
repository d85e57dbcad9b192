using Mirorel.KC501.Studio.Protocols;

namespace Mirorel.KC501.Studio.Script
{
    /// <summary>
    /// The device entries a key script job goes through.
    /// </summary>
    public enum Entry
    {
        LOADDATA = KC501Message.RPC_KEY_SCRIPT_FUNC,
        LOADCONFIG = KC501Message.DOWNLOAD_SCRIPT_CONFIG,
        LOADSCRIPT = KC501Message.DOWNLOAD_SCRIPT_CODE,
        LOADPINMAP = KC501Message.DOWNLOAD_PIN_MAP
    }
}
