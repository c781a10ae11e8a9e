using System;
using System.IO;
namespace PrineRo.NetworkAdapter;
internal static class Program {
    /// <summary>
    /// The adapter's data folder, where EmergencyVolume keeps its restore record.
    /// </summary>
    public static readonly string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"PrineRo","NetworkAdapter");
    /// <summary>
    /// "apply &lt;device id&gt; &lt;percent&gt;" saves the endpoint's level and sets the emergency level;
    /// "restore" puts the saved level back. Exit 1 on failure or while a warning remains.
    /// </summary>
    public static int Main(string[] args){var volume=new EmergencyVolume();
        try{if(args is ["apply",var device,var text]&&int.TryParse(text,out var percent))volume.Apply(device,percent);else if(args is ["restore"])volume.Restore();else{Console.Error.WriteLine("Usage: PrineRoNetworkAdapter apply <device id> <percent> | restore");return 1;}}
        catch(Exception exc){Console.Error.WriteLine(exc.Message);return 1;}
        if(volume.Warning.Length>0){Console.WriteLine(volume.Warning);return 1;}
        return 0;}
}
