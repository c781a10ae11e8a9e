/*
 * Saves an audio endpoint's volume and mute state to a JSON record before unmuting it and raising
 * its volume, and puts them back from that record later. Apply calls Restore first, so a record
 * left from an earlier run is replayed before a new one is written; the record is deleted only
 * after a successful restore.
 */
using NAudio.CoreAudioApi;
using System;
using System.IO;
using System.Text.Json;
namespace PrineRo.NetworkAdapter;
internal sealed class EmergencyVolume {
    private readonly string file=Path.Combine(Program.Root,"emergency-volume-restore.json");
    public string Warning{get;private set;}="";
    /// <summary>
    /// Any failure keeps the record and sets Warning, so the next Apply throws instead of
    /// overwriting it.
    /// </summary>
    public void Restore(){if(!File.Exists(file))return;try{var s=JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(file))??throw new IOException("Invalid volume recovery record");using var e=new MMDeviceEnumerator();using var d=e.GetDevice(s.DeviceId);d.AudioEndpointVolume.MasterVolumeLevelScalar=Math.Clamp(s.Scalar,0,1);d.AudioEndpointVolume.Mute=s.Muted;File.Delete(file);Warning="";}catch(Exception exc){Warning="Previous endpoint volume could not be restored: "+exc.Message;}}
    /// <summary>
    /// The record is flushed to disk before the volume changes; percent is clamped, so 5 sets 0.10
    /// and 150 sets 1.0.
    /// </summary>
    public void Apply(string deviceId,int percent){Restore();if(File.Exists(file))throw new IOException(Warning);using var e=new MMDeviceEnumerator();using var d=e.GetDevice(deviceId);if(d.State!=DeviceState.Active)throw new IOException("Selected emergency output is unavailable");var s=new Snapshot(deviceId,d.AudioEndpointVolume.MasterVolumeLevelScalar,d.AudioEndpointVolume.Mute);Directory.CreateDirectory(Program.Root);using(var f=new FileStream(file,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){JsonSerializer.Serialize(f,s);f.Flush(true);}try{d.AudioEndpointVolume.Mute=false;d.AudioEndpointVolume.MasterVolumeLevelScalar=Math.Clamp(percent,10,100)/100f;Warning="";}catch{Restore();throw;}}
    private sealed record Snapshot(string DeviceId,float Scalar,bool Muted);
}
