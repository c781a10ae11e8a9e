/*
 * Turns bell-schedule PDFs and typed entries into bell rows for review. ReadPdf pulls the words
 * from each page, groups them into text lines by height on the page, and passes those lines to
 * ParseLines. ParseLines splits the lines into titled groups of raw times, each tagged Start, End
 * or Time. Preview keeps the chosen edges and converts each raw time to 24-hour HH:mm through
 * Normalize, while Interval builds evenly spaced rows instead. MergeSharedTimes collapses included
 * rows that share a time, and Validate rewrites times in place and collects problems.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using PdfWordExtractor = UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor.NearestNeighbourWordExtractor;
namespace PrineRo.Desktop;

internal static class BellImport
{
    /// <summary>
    /// The lookarounds reject a match that touches another digit or colon, so "12:30:45" yields no
    /// time. A suffix such as "pm" or "a.m." is optional, hours run 0–23 and the timeout is one
    /// second.
    /// </summary>
    static readonly Regex TimePattern = new(@"(?<![\d:])(?<h>[01]?\d|2[0-3])\s*:\s*(?<m>[0-5]\d)(?:\s*(?<ap>[ap])\.?m\.?)?(?![\d:])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)),
        Heading = new(@"\b(schedule|monday|tuesday|wednesday|thursday|friday|minimum|regular|block)\b",
        RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));

    public static BellImportDocument ReadPdf(string path)
    {
        if (new FileInfo(path).Length > 25 * 1024 * 1024)
            throw new InvalidDataException("Use a PDF smaller than 25 MB, or split it into smaller documents.");
        using var pdf = PdfDocument.Open(path);
        if (pdf.NumberOfPages > 100)
            throw new InvalidDataException("Import at most 100 pages at a time. Split the PDF first.");

        var result = new BellImportDocument([], []);
        foreach (var page in pdf.GetPages())
        {
            // PDF y grows upward, so descending Bottom reads the page top to bottom, and Left
            // orders words within a row.
            var words = page.GetWords(PdfWordExtractor.Instance).OrderByDescending(w=>w.BoundingBox.Bottom).ThenBy(w=>w.BoundingBox.Left).ToArray();
            if (words.Length > 30000)
                throw new InvalidDataException("This page is too complex. Export just its bell schedule as a separate PDF.");
            var lines = new List<BellTextLine>();
            for (var i = 0; i < words.Length;)
            {
                var y = words[i].BoundingBox.Bottom;
                var lineWords = new List<Word>();
                while (i < words.Length && Math.Abs(words[i].BoundingBox.Bottom - y) <= 3) lineWords.Add(words[i++]);
                lines.Add(new BellTextLine(string.Join(" ", lineWords.OrderBy(w=>w.BoundingBox.Left).Select(w=>w.Text)), y));
            }
            var source = $"{Path.GetFileName(path)} • page {page.Number}";
            var groups = ParseLines(lines.Select(l=>l.Text), source);
            result.Groups.AddRange(groups);
            if (groups.Count == 0) result.Warnings.Add(source + ": no readable times found. Blank/scanned pages need a text-based PDF or manual entry; OCR is not included.");
        }
        return result;
    }

    public static List<BellImportGroup> ParseLines(IEnumerable<string> lines,string source)
    {
        // Times from one- and two-time lines build up in current under the active title until a
        // heading, a wide row or the end calls Save.
        var groups=new List<BellImportGroup>();var current=new List<BellImportTime>();string title="Detected schedule";int rowCount=0;bool inBoundaries=false;
        void Save(){if(current.Count>0)groups.Add(new(title,source,current.ToArray()));current.Clear();}
        foreach(var raw in lines){var line=Regex.Replace(raw.Trim(),@"\s+"," ");
            var found=TimePattern.Matches(line).Cast<Match>().ToArray();
            if(found.Length==0){
                // A line with no time starts a new group only if it is longer than 5 characters
                // and contains a heading word.
                if(Heading.IsMatch(line)&&line.Length>5){Save();title=line;inBoundaries=false;}
                // A header naming start then end marks later two-time lines as Start/End pairs
                // until the next heading.
                if(Regex.IsMatch(line,@"\bstart\b.*\bend\b",RegexOptions.IgnoreCase))inBoundaries=true;
                continue;
            }
            // The text before the first time, stripped of dashes and pipes, becomes the label for
            // simple rows.
            var before=line[..found[0].Index].Trim(' ','-','–','|','\t');
            // A line with three or more times is a table row and becomes its own group. For "8:00
            // - 8:50 9:00 - 9:50" the transitions are 1 Start, 1 End, 2 Start and 2 End.
            if(found.Length>2){
                Save();var row=line.Contains("Wed",StringComparison.OrdinalIgnoreCase)?"Wednesday":$"Row {++rowCount}";
                bool ranges=found.Length%2==0&&(inBoundaries||Regex.IsMatch(line,@"\d\s*[-–—]\s*\d"));
                var times=found.Select((m,i)=>new BellImportTime(m.Value,$"{title} • transition {(ranges?i/2:i)+1}",
                    ranges?(i%2==0?"Start":"End"):"Time",source+": "+line)).ToArray();
                groups.Add(new($"{title} — {row} (review row)",source,times));
                continue;
            }
            // Two times count as a pair when a start/end header was seen or only a dash lies
            // between them, as in "8:00 – 8:50".
            bool boundaries=found.Length==2&&(inBoundaries||Regex.IsMatch(line[(found[0].Index+found[0].Length)..found[1].Index],@"^\s*[-–—]\s*$"));
            foreach(var (m,i)in found.Select((m,i)=>(m,i)))
                current.Add(new(m.Value,string.IsNullOrWhiteSpace(before)?title:before,boundaries?(i==0?"Start":"End"):"Time",source+": "+line));
        }
        Save();return groups;
    }

    /// <summary>
    /// The trimmed value must be exactly one time. "12:15 pm" becomes 12:15 and "12:05 am" becomes
    /// 00:05. On a school day a bare hour from 1 to 5 gains 12, so "2:30" becomes 14:30. Inferred
    /// is also true for bare hours 6–12, which keep their value.
    /// </summary>
    public static string Normalize(string value,bool schoolDay,out bool inferred){
        var m=TimePattern.Match(value.Trim());var trimmed=value.Trim();
        if(!m.Success||m.Value.Trim().Length!=trimmed.Length)throw new FormatException("Invalid time ‘"+value+"’. Use HH:mm or h:mm AM/PM.");
        int h=int.Parse(m.Groups["h"].Value,CultureInfo.InvariantCulture),mi=int.Parse(m.Groups["m"].Value,CultureInfo.InvariantCulture);
        string? ap=m.Groups["ap"].Value.ToLowerInvariant();inferred=ap.Length==0 && schoolDay && h>=1 && h<=12;
        if(ap.Length>0){if(h<1||h>12)throw new FormatException("AM/PM hours must be 1–12.");h=h%12+(ap=="p"?12:0);}
        else if(schoolDay&&h>=1&&h<=5)h+=12;
        return $"{h:00}:{mi:00}";
    }
    /// <summary>
    /// "Both" keeps every edge; any other value keeps plain times and that one edge. A
    /// FormatException from Normalize ends the whole preview.
    /// </summary>
    public static List<BellImportRow> Preview(IEnumerable<BellImportGroup> groups,bool schoolDay,string boundaries)
        => groups.SelectMany(g=>g.Times.Where(t=>boundaries=="Both"||t.Edge=="Time"||t.Edge==boundaries).Select(t=>{
            var normalized=Normalize(t.Raw,schoolDay,out var inferred);
            return new BellImportRow{Time=normalized,Label=$"{t.Label} — {t.Edge.ToLowerInvariant()}",Source=g.Name+" | "+t.Source,
                Note=inferred?$"AM/PM assumed: {t.Raw} → {normalized}; confirm":"Confirm against source"};})).ToList();
    public static List<BellImportRow> Interval(string first,int count,int minutes,string label)
    {
        if(count<1||count>500||minutes<1||minutes>1440)throw new ArgumentException("Use 1–500 bells and an interval of at least one minute.");
        var start=TimeOnly.ParseExact(Normalize(first,false,out _),"HH:mm",CultureInfo.InvariantCulture);var total=start.Hour*60+start.Minute;
        // The last bell must fall before 24:00. For example, 23:00 with 3 bells every 30 minutes
        // reaches 1380+60=1440 and is rejected.
        if(total+ (count-1)*minutes>=1440)throw new ArgumentException("This sequence crosses midnight. Create the next day separately.");
        return Enumerable.Range(0,count).Select(i=>new BellImportRow{Time=$"{(total+i*minutes)/60:00}:{(total+i*minutes)%60:00}",
            Label=$"{label} {i+1}",Source=$"Manual interval: {minutes} minute(s)",Note="Review generated time"}).ToList();
    }
    /// <summary>
    /// Only included rows are kept. Zero-padded HH:mm keys sort chronologically as strings.
    /// </summary>
    public static List<BellImportRow> MergeSharedTimes(IEnumerable<BellImportRow> rows)
        => rows.Where(r=>r.Include).GroupBy(r=>Normalize(r.Time,false,out _)).OrderBy(g=>g.Key).Select(g=>new BellImportRow{Time=g.Key,
            Label=string.Join(" / ",g.Select(r=>r.Label).Distinct()),Source=string.Join("\n",g.Select(r=>r.Source).Distinct()),
            Note=g.Count()>1?$"Merged {g.Count()} entries — choose ONE sound for this shared bell":g.First().Note}).ToList();
    /// <summary>
    /// Existing times seed the set, so a clash with them or between rows is reported. Bad formats
    /// are added as messages rather than thrown.
    /// </summary>
    public static List<string> Validate(IEnumerable<BellImportRow> rows,IEnumerable<string> existing)
    {
        var problems=new List<string>();var known=new HashSet<string>(existing);
        foreach(var r in rows.Where(r=>r.Include)){
            try{
                r.Time=Normalize(r.Time,false,out _);
                if(!known.Add(r.Time))problems.Add(r.Time+": shared time. Merge preview rows, uncheck one, or skip an existing time.");
                if(string.IsNullOrWhiteSpace(r.Label))problems.Add(r.Time+": add a bell name.");
            }catch(FormatException x){problems.Add(x.Message);}
        }
        return problems;
    }
}
