// Stand-in for the screen of a fleet agent seen through a remote-desktop session: the stand-in has
// no remote machine, so it draws a plain desktop of its own (the agent's name, a clock, a notes
// window whose text box shows the keys typed on it, the pointer and a red mark where the last click
// landed) and applies the mouse and keyboard input the client sends to it. Frames are PNG images,
// encoded here (uncompressed RGB rows in one zlib stream) with a 5x7 pixel font of its own.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace CloudApi;

public class RemoteScreen
{
    public const int Width = 960, Height = 600;

    /// <summary>The notes window's text box.</summary>
    public static readonly (int X, int Y, int W, int H) TextBox = (136, 124, 688, 292);

    public static readonly byte[] Desktop = { 30, 78, 121 }, ClickMark = { 255, 0, 0 };
    private static readonly byte[] Taskbar = { 32, 32, 32 }, Title = { 43, 43, 43 }, White = { 255, 255, 255 }, Black = { 0, 0, 0 }, Grey = { 120, 120, 120 };

    private readonly string _agentName;

    public RemoteScreen(string agentName) => _agentName = agentName;

    /// <summary>What was typed into the text box.</summary>
    public StringBuilder Text { get; } = new();
    public (int X, int Y) Pointer { get; private set; } = (Width / 2, Height / 2);
    public (int X, int Y, int Button)? LastClick { get; private set; }

    /// <summary>Counts the input applied, so a new frame is sent after each.</summary>
    public int Version { get; private set; }

    /// <summary>
    /// Applies one input message of the client: <c>{"type":"mousemove"|"mousedown"|"mouseup","x","y","button"}</c>
    /// in remote pixels, or <c>{"type":"keydown","key","ctrl","alt","meta"}</c> with the key's DOM name.
    /// </summary>
    public void Apply(JsonElement input)
    {
        string? Str(string name) => input.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        int Int(string name) => input.TryGetProperty(name, out var v) && v.TryGetInt32(out var i) ? i : 0;
        bool Flag(string name) => input.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
        switch (Str("type"))
        {
            case "mousemove":
                Pointer = (Math.Clamp(Int("x"), 0, Width - 1), Math.Clamp(Int("y"), 0, Height - 1));
                break;
            case "mousedown":
                Pointer = (Math.Clamp(Int("x"), 0, Width - 1), Math.Clamp(Int("y"), 0, Height - 1));
                LastClick = (Pointer.X, Pointer.Y, Int("button"));
                break;
            case "keydown" when !Flag("ctrl") && !Flag("alt") && !Flag("meta"):
                var key = Str("key");
                if (key is { Length: 1 }) Text.Append(key);
                else if (key == "Enter") Text.Append('\n');
                else if (key == "Backspace" && Text.Length > 0) Text.Length--;
                else return;
                if (Text.Length > 4000) Text.Remove(0, Text.Length - 4000);
                break;
            default:
                return;
        }
        Version++;
    }

    /// <summary>The screen as it is now, as a PNG image.</summary>
    public byte[] Render(DateTime now)
    {
        var pixels = new byte[Width * Height * 3];
        void Fill(int x, int y, int w, int h, byte[] color)
        {
            for (var row = Math.Max(y, 0); row < Math.Min(y + h, Height); row++)
                for (var col = Math.Max(x, 0); col < Math.Min(x + w, Width); col++)
                    color.CopyTo(pixels, (row * Width + col) * 3);
        }
        void Write(int x, int y, string text, byte[] color)
        {
            foreach (var ch in text)
            {
                var glyph = ch is >= ' ' and <= '~' ? ch - ' ' : '?' - ' ';
                for (var row = 0; row < 7; row++)
                    for (var col = 0; col < 5; col++)
                        if ((Font[glyph * 7 + row] & (16 >> col)) != 0) Fill(x + col * 2, y + row * 2, 2, 2, color);
                x += CharWidth;
            }
        }

        Fill(0, 0, Width, Height, Desktop);
        Write(16, 16, $"Remote desktop of {_agentName} (cloud API stand-in screen)", White);

        var (bx, by, bw, bh) = TextBox;
        Fill(bx - 16, by - 44, bw + 32, bh + 60, Title);
        Write(bx - 4, by - 34, $"Notes - {_agentName}", White);
        Fill(bx, by, bw, bh, White);
        var columns = (bw - 16) / CharWidth;
        var lines = Text.ToString().Split('\n').SelectMany(l => l.Length == 0 ? new[] { "" } : l.Chunk(columns).Select(c => new string(c))).ToList();
        if (lines.Count == 1 && lines[0].Length == 0) Write(bx + 8, by + 8, "Click the screen and type", Grey);
        lines = lines.TakeLast((bh - 16) / LineHeight).ToList();
        for (var i = 0; i < lines.Count; i++) Write(bx + 8, by + 8 + i * LineHeight, lines[i], Black);
        Fill(bx + 8 + lines[^1].Length * CharWidth, by + 6 + (lines.Count - 1) * LineHeight, 2, 18, Black);

        Fill(0, Height - 40, Width, 40, Taskbar);
        Write(16, Height - 27, _agentName, White);
        Write(Width - 16 - 12 * CharWidth, Height - 27, now.ToString("HH:mm:ss") + " UTC", White);
        if (LastClick is { } click)
        {
            Write(320, Height - 27, $"Last click: {click.X}, {click.Y}", White);
            Fill(click.X - 4, click.Y - 4, 9, 9, ClickMark);
        }
        // The pointer: a white arrow outlined in black, its tip just below and right of the pointer's position.
        for (var i = 0; i < 12; i++)
        {
            Fill(Pointer.X + 1, Pointer.Y + 1 + i, i + 1, 1, Black);
            if (i < 11) Fill(Pointer.X + 2, Pointer.Y + 1 + i, i - 1, 1, White);
        }
        return Png(pixels);
    }

    private const int CharWidth = 12, LineHeight = 18;

    /// <summary>Glyphs of the characters ' ' to '~': 7 rows each, one byte a row, the leftmost of 5 pixels in bit 4.</summary>
    private static readonly byte[] Font = Convert.FromBase64String(
        "AAAAAAAAAAQEBAQEAAQKCgAAAAAACgofCh8KCgQPFA4FHgQYGQIECBMDDBIUCBUSDQQEAAAAAAACBAgICAQCCAQCAgIECAAEFQ4VBAAABAQfBAQAAAAAAAwECAAAAB8AAAAAAAAAAAwMAAECBAgQAA4RExUZEQ4EDAQEBAQODhEBAgQIHx8CBAIBEQ4CBgoSHwICHxAeAQERDgYIEB4REQ4fAQIECAgIDhERDhERDg4REQ8BAgwADAwADAwAAAwMAAwECAIECBAIBAIAAB8AHwAACAQCAQIECA4RAQIEAAQOEQENFRUODhERHxERER4RER4RER4OERAQEBEOHBIRERESHB8QEB4QEB8fEBAeEBAQDhEQFxERDxERER8REREOBAQEBAQOBwICAgISDBESFBgUEhEQEBAQEBAfERsVFRERERERGRUTEREOEREREREOHhERHhAQEA4REREVEg0eEREeFBIRDxAQDgEBHh8EBAQEBAQREREREREOEREREREKBBERERUVFQoREQoEChERERERCgQEBB8BAgQIEB8OCAgICAgOABAIBAIBAA4CAgICAg4EChEAAAAAAAAAAAAAHwgEAAAAAAAAAA4BDxEPEBAWGRERHgAADhAQEQ4BAQ0TEREPAAAOER8QDgYJCBwICAgADxERDwEOEBAWGREREQQADAQEBA4CAAYCAhIMEBASFBgUEgwEBAQEBA4AABoVFRERAAAWGREREQAADhEREQ4AAB4RHhAQAAANEw8BAQAAFhkQEBAAAA4QDgEeCAgcCAgJBgAAEREREw0AABEREQoEAAARERUVCgAAEQoEChEAABERDwEOAAAfAgQIHwIEBAgEBAIEBAQEBAQECAQEAgQECAAACBUCAAA=");

    /// <summary>An 8-bit RGB PNG of the pixels: IHDR, one IDAT of unfiltered rows, IEND.</summary>
    private static byte[] Png(byte[] pixels)
    {
        var output = new MemoryStream();
        output.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, Width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), Height);
        header[8] = 8;  // bits per sample
        header[9] = 2;  // colour type: RGB
        Chunk(output, "IHDR", header);
        var data = new MemoryStream();
        using (var zlib = new ZLibStream(data, CompressionLevel.Fastest, leaveOpen: true))
        {
            for (var row = 0; row < Height; row++)
            {
                zlib.WriteByte(0);  // filter: none
                zlib.Write(pixels, row * Width * 3, Width * 3);
            }
        }
        Chunk(output, "IDAT", data.ToArray());
        Chunk(output, "IEND", Array.Empty<byte>());
        return output.ToArray();
    }

    private static void Chunk(Stream output, string type, byte[] data)
    {
        var buffer = new byte[data.Length + 12];
        BinaryPrimitives.WriteInt32BigEndian(buffer, data.Length);
        Encoding.ASCII.GetBytes(type, buffer.AsSpan(4));
        data.CopyTo(buffer, 8);
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(data.Length + 8), Crc32(buffer.AsSpan(4, data.Length + 4)));
        output.Write(buffer);
    }

    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    private static uint Crc32(ReadOnlySpan<byte> bytes)
    {
        var c = 0xFFFFFFFFu;
        foreach (var b in bytes) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFFu;
    }
}
