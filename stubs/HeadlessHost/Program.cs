// Stand-in for the WinUI host, and the program's start here: it opens the app in a 1280x800
// window with no screen, then reads one command a line from standard input until quit or the end
// of input. The dispatcher keeps running between commands, as a platform's UI thread would.
using System.Collections.Concurrent;
using System.Globalization;
using HeadlessHost;

var app = HeadlessApp.Start();
Console.WriteLine("started 1280x800; commands: size, click, type, slide, drag, wait, show, snap, quit");

var lines = new BlockingCollection<string>();
var reader = new Thread(() =>
{
    while (Console.ReadLine() is { } line)
        lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true };
reader.Start();

while (!lines.IsCompleted)
{
    if (!lines.TryTake(out var line, 0))
    {
        app.Dispatcher.RunFor(TimeSpan.FromMilliseconds(10));
        continue;
    }
    string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    string rest = words.Length > 1 ? words[1] : "";
    string[] values = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words[0] == "quit")
        break;
    try
    {
        Console.WriteLine(words[0] switch
        {
            "size" => Size(values),
            "click" => app.Click(rest),
            "type" => app.Type(values[0], values.Length > 1 ? string.Join(' ', values[1..]) : ""),
            "slide" => app.Slide(values[0], Number(values[1])),
            "drag" => app.Drag(Number(values[0]), Number(values[1])),
            "wait" => Wait(Number(values[0])),
            "show" => string.Join(Environment.NewLine, app.Show()),
            "snap" => Snap(rest),
            _ => $"unknown command '{words[0]}'",
        });
    }
    catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or FormatException or IOException)
    {
        Console.WriteLine($"{words[0]}: {e.Message}");
    }
}

app.Stop();

static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

string Size(string[] values)
{
    app.Resize(Number(values[0]), Number(values[1]));
    return $"window {values[0]}x{values[1]}";
}

string Wait(double seconds)
{
    app.Dispatcher.RunFor(TimeSpan.FromSeconds(seconds));
    return $"waited {seconds}s";
}

string Snap(string path)
{
    var frame = app.Frame();
    if (frame is null)
        return "snap: no frame presented yet";
    File.WriteAllBytes(path, frame);
    return $"wrote {path} ({frame.Length} bytes)";
}
