/*
 * Builds a modal WPF dialog that summarizes an uploaded backup from a JSON response, shows audio
 * warnings and lets the user pick a restore mode. The restore button is enabled only after the
 * user types the confirmation word. The caller reads Mode once the dialog returns true. The
 * records that follow carry bell times gathered during import, in groups, editable rows and a
 * document with warnings.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace PrineRo.Desktop;
// Modal review dialog for an uploaded backup; restoring bells and calendar only
// is the default choice.
internal sealed class BackupRestoreWindow : Window {
 /// <summary>
 /// Index 0 means bells and calendar only, and index 1 means the full configuration.
 /// </summary>
 private readonly ComboBox _mode;
 /// <summary>
 /// Any index other than 1, including -1 when nothing is selected, maps to "bells".
 /// </summary>
 public string Mode=>_mode.SelectedIndex==1?"configuration":"bells";
 /// <summary>
 /// The panel sits inside a ScrollViewer, so long warning text scrolls instead of being clipped at
 /// the minimum height.
 /// </summary>
 public BackupRestoreWindow(JsonElement response){Title="PrineRo — Review restore";Width=690;Height=690;MinWidth=590;MinHeight=570;WindowStartupLocation=WindowStartupLocation.CenterOwner;var panel=new StackPanel{Margin=new(26)};Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
 // GetProperty throws if "summary" or "manifest" is absent, so the response must contain both.
 Note("Review before restoring",24,true);var s=response.GetProperty("summary");var m=response.GetProperty("manifest");
 Note($"{s.GetProperty("schoolName").GetString()}\n{s.GetProperty("schedules").GetInt32()} schedule(s) · {s.GetProperty("bells").GetInt32()} bell entries\nBackup date: {m.GetProperty("createdAt").GetString()}\nSource timezone: {s.GetProperty("timezone").GetString()}");
 // The media line appears only when "summary.media" is an integer, and "manifest.audioFiles" is
 // read only in that case.
 if(s.TryGetProperty("media",out var ml)&&ml.TryGetInt32(out var mc))Note($"{mc} library item(s) · {m.GetProperty("audioFiles").GetInt32()} audio file(s) included",13);
 // The note appears only for a non-empty array, and the tone names are joined with commas.
 if(response.TryGetProperty("recoverableBuiltInAudio",out var rb)&&rb.ValueKind==JsonValueKind.Array&&rb.GetArrayLength()>0)Note("This older backup omitted original PrineRo tones: "+string.Join(", ",rb.EnumerateArray().Select(x=>x.GetString()))+". They can be recovered from this installation. Uploaded/custom recordings are never replaced with a different sound.",13,true);
 // A missing or non-integer count falls back to 0. A snapshot whose type is not "full" still
 // warns, for example reading "skipped 0 audio file(s)".
 var skipped=m.TryGetProperty("skippedAudioFiles",out var sa)&&sa.TryGetInt32(out var sc)?sc:0;if(skipped>0||m.GetProperty("type").GetString()!="full")Note($"Audio warning: this snapshot is configuration-only or skipped {skipped} audio file(s). Restore is blocked if required audio cannot be found. A new Save backup as… on the source computer includes all available audio.",13,true);
 Note("What should be restored?",15,true);_mode=new ComboBox{MinHeight=36,SelectedIndex=0,Margin=new(0,0,0,12)};_mode.Items.Add("Bells & calendar only");_mode.Items.Add("Full school setup — copy work to home");panel.Children.Add(_mode);
 // The handler is attached after details exists, and the direct call fills the text for the
 // default selection.
 Note("For your complete school setup, choose Full school setup: schedules, calendar, school settings, music library, playlists and drill definitions. Computer-specific connections and security remain local.",13);var details=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,14)};panel.Children.Add(details);_mode.SelectionChanged+=(_,_)=>UpdateDetails();UpdateDetails();
 Note("A safety backup is made first. Bells will be PAUSED and all automatic music disabled until you review and resume them. Stop active music, paging or a drill before restoring. Unsaved editor changes will be replaced.",14,true);
 // With IsCancel set, Esc or Cancel closes the dialog without a true result.
 Note("Type RESTORE to confirm",14,true);var confirm=new TextBox{MinHeight=34,Margin=new(0,0,0,16)};panel.Children.Add(confirm);var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};panel.Children.Add(buttons);var cancel=new Button{Content="Cancel",IsCancel=true,Padding=new(16,9,16,9),Margin=new(0,0,10,0)};buttons.Children.Add(cancel);var restore=new Button{Content="Restore & pause scheduling",IsEnabled=false,Padding=new(16,9,16,9),Background=Brushes.Firebrick,Foreground=Brushes.White};buttons.Children.Add(restore);
 // The match is case-sensitive after trimming, so " RESTORE " enables the button but "restore"
 // does not.
 confirm.TextChanged+=(_,_)=>restore.IsEnabled=confirm.Text.Trim()=="RESTORE";restore.Click+=(_,_)=>{DialogResult=true;};
 // Defined as a local function so SelectionChanged can refresh the description through the
 // captured details block.
 void UpdateDetails()=>details.Text=Mode=="bells"?"Replaces this computer's bell schedules, weekly rotation and calendar exceptions. Adds the bell sounds and missing zone definitions. Keeps existing music, emergency definitions, accounts, license, PA output and device pairings. Bell times use this computer's timezone.":"Replaces school settings (including timezone), bell schedules, calendar, playlists, media and drill definitions. Keeps this computer's identity, license, accounts, security, PA output and paired devices. Zone membership stays local. This is not a clone of the original computer.";
 // Each call appends to the panel, so the order on screen follows the order of the calls.
 void Note(string text,int size=14,bool bold=false)=>panel.Children.Add(new TextBlock{Text=text,FontSize=size,FontWeight=bold?FontWeights.Bold:FontWeights.Normal,TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,12)});
}
}
// One line of text together with its vertical position.
internal sealed record BellTextLine(string Text,double Y);
// A time found during import, with its label, edge and source.
internal sealed record BellImportTime(string Raw,string Label,string Edge,string Source);
/// <summary>
/// For a group named "Monday" with 3 times from "file", Display gives "Monday — 3 times • file".
/// </summary>
internal sealed record BellImportGroup(string Name,string Source,IReadOnlyList<BellImportTime> Times){public string Display=>$"{Name} — {Times.Count} times • {Source}";}
/// <summary>
/// Unlike the records, this row is mutable, and it starts included with the label "Bell".
/// </summary>
internal sealed class BellImportRow{public bool Include{get;set;}=true;public string Time{get;set;}="";public string Label{get;set;}="Bell";public string Source{get;set;}="";public string Note{get;set;}="";}
internal sealed record BellImportDocument(List<BellImportGroup> Groups,List<string> Warnings);
