using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BelteZa;

// Share a PDF on the local network: the desk PC serves a tiny webpage around the
// file, and the phone opens it in its own browser with zero install. PDFs are read
// through the browser's built-in viewer. Presentations are exported slide by slide
// with PowerPoint and turned into a swipe-through page - that is the part a PDF
// cannot do, turning whole slides with the hand. Nothing is uploaded anywhere.
public sealed class FileShareServer : IDisposable
{
    readonly string? _pdfPath;
    readonly string _title;
    readonly string _downloadName;
    readonly string[]? _slides; // slide image files, 1-based on the wire
    readonly HttpListener _listener = new();
    readonly CancellationTokenSource _stop = new();

    public int Port { get; }

    public FileShareServer(string? pdfPath, string title, string downloadName, string[]? slides = null, int preferredPort = 0)
    {
        _pdfPath = pdfPath;
        _title = title;
        _downloadName = downloadName;
        _slides = slides;

        // Reuse the port from last time when it is free, so the address and the
        // QR code on the screen are the same every run.
        TcpListener probe;
        try
        {
            probe = new TcpListener(IPAddress.Loopback, preferredPort);
            probe.Start();
        }
        catch (SocketException)
        {
            // The preferred port was taken, so port 0 lets the system pick any free one.
            probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
        }
        // The port is read back from the probe, so when 0 was asked for, the number the system
        // assigned is the one kept.
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        // 127.0.0.1 only.
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(Loop);
    }

    async Task Loop()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { break; } // listener closed
            // Each request runs on its own task, so a slow file read does not hold up accepting
            // the next one.
            _ = Task.Run(() => Handle(ctx));
        }
    }

    void Handle(HttpListenerContext c)
    {
        try
        {
            var path = c.Request.Url?.AbsolutePath ?? "/";
            if (c.Request.HttpMethod is not ("GET" or "HEAD"))
            {
                c.Response.StatusCode = 405;
                return;
            }
            if (path == "/" || path == "/index.html")
            {
                Send(c, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Page()));
                return;
            }
            if (_slides is not null && path.StartsWith("/s/") && path.EndsWith(".jpg")
                && int.TryParse(path[3..^4], out var n) && n >= 1 && n <= _slides.Length)
            {
                // Slide numbers on the wire start at 1, so /s/3.jpg reads _slides[2]. The range
                // check above rejects 0 and anything past the last slide.
                Send(c, "image/jpeg", File.ReadAllBytes(_slides[n - 1]));
                return;
            }
            if (_pdfPath is not null && (path == "/file.pdf" || path == "/download"))
            {
                var bytes = File.ReadAllBytes(_pdfPath);
                if (path == "/download")
                    c.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + _downloadName.Replace("\"", "") + "\"");
                Send(c, "application/pdf", bytes);
                return;
            }
            c.Response.StatusCode = 404;
        }
        catch
        {
            // Setting the status can itself throw once the response has started, so it gets its
            // own guard.
            try { c.Response.StatusCode = 500; } catch { }
        }
        finally
        {
            // Every path, including 404, 405 and 500, ends here so the response is always closed.
            try { c.Response.Close(); } catch { }
        }
    }

    static void Send(HttpListenerContext c, string type, byte[] body)
    {
        c.Response.ContentType = type;
        c.Response.ContentLength64 = body.Length;
        // Without this, a phone that fetched the page once may keep serving it
        // from cache on later visits.
        c.Response.AddHeader("Cache-Control", "no-store");
        // HEAD receives the same headers and Content-Length but no body.
        if (c.Request.HttpMethod != "HEAD") c.Response.OutputStream.Write(body);
    }

    string Page()
    {
        // HtmlEncode also escapes double quotes, so the same string fits both in element text and
        // inside title="...".
        var t = WebUtility.HtmlEncode(_title);
        // A deck always gets the slide page even when a PDF is present. The PDF is then reachable
        // only through the download link.
        if (_slides is not null) return DeckPage(t);
        return "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">" +
               "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
               $"<title>{t}</title><style>html,body{{margin:0;height:100%;background:#1b2329;font:15px system-ui,Segoe UI,sans-serif}}" +
               "#bar{height:40px;display:flex;align-items:center;gap:12px;padding:0 14px;background:#0e171d;color:#e8f1f6}" +
               "#bar b{flex:1;font-weight:600;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}" +
               "#bar a{color:#5cc8e8;text-decoration:none}" +
               "iframe{display:block;width:100%;height:calc(100% - 40px);border:0;background:#fff}</style></head><body>" +
               $"<div id=\"bar\"><b>{t}</b><a href=\"download\">Download</a></div>" +
               $"<iframe src=\"file.pdf#view=FitH\" title=\"{t}\"></iframe></body></html>";
    }

    // A device webpage for a presentation: the room PC turns the deck into one
    // image per slide. Images are fetched on demand as you move, with the
    // neighbouring slides preloaded. Tap a side quarter, swipe, the arrow keys,
    // or space; the expand button or F goes full screen.
    const string DeckCss =
        "html,body{margin:0;height:100%;background:#000;color:#e8f1f6;font:14px system-ui,Segoe UI,sans-serif;overflow:hidden}" +
        "#stage{position:fixed;inset:0 0 44px 0;display:flex;align-items:center;justify-content:center}" +
        "#stage img{max-width:100%;max-height:100%;object-fit:contain;user-select:none;-webkit-user-drag:none}" +
        "#bar{position:fixed;left:0;right:0;bottom:0;height:44px;background:#0e171d;display:flex;align-items:center;gap:8px;padding:0 10px;z-index:3}" +
        "#bar b{flex:1;font-weight:600;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}" +
        "#bar a{color:#5cc8e8;text-decoration:none;margin:0 6px}" +
        "button{background:#1d2a33;color:#e8f1f6;border:0;border-radius:6px;height:30px;min-width:34px;font-size:15px;cursor:pointer}" +
        "button:hover{background:#2a3b47}" +
        "body.full #bar{display:none}body.full #stage{inset:0}" +
        "#zl,#zr{position:fixed;top:0;bottom:44px;width:25%;cursor:pointer;z-index:2}#zl{left:0}#zr{right:0}" +
        "body.full #zl,body.full #zr{bottom:0}";

    string DeckPage(string t)
    {
        // The download link appears only when a PDF copy exists.
        var dl = _pdfPath is not null ? "<a href=\"download\">Download PDF</a>" : "";
        return "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">" +
               "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
               $"<title>{t}</title><style>{DeckCss}</style></head><body>" +
               $"<div id=\"stage\"><img id=\"img\" alt=\"\"></div><div id=\"zl\"></div><div id=\"zr\"></div>" +
               $"<div id=\"bar\"><b>{t}</b>{dl}" +
               "<button id=\"prev\" title=\"Previous (left arrow)\">&#9664;</button>" +
               "<span id=\"count\"></span>" +
               "<button id=\"next\" title=\"Next (right arrow, space)\">&#9654;</button>" +
               "<button id=\"fs\" title=\"Full screen (F)\">&#x26F6;</button></div>" +
               "<script>" +
               $"var N={_slides!.Length},i=1,img=document.getElementById('img'),c=document.getElementById('count');" +
               "function show(n){i=Math.max(1,Math.min(N,n));img.src='s/'+i+'.jpg';c.textContent=i+' / '+N;" +
               "history.replaceState(null,'','#'+i);" +
               "if(i<N)new Image().src='s/'+(i+1)+'.jpg';if(i>1)new Image().src='s/'+(i-1)+'.jpg';}" +
               "function fs(){if(document.fullscreenElement){document.exitFullscreen();}" +
               "else{document.documentElement.requestFullscreen&&document.documentElement.requestFullscreen();}}" +
               "document.addEventListener('fullscreenchange',function(){document.body.classList.toggle('full',!!document.fullscreenElement)});" +
               "document.addEventListener('keydown',function(e){var k=e.key;" +
               "if(k=='ArrowRight'||k=='ArrowDown'||k=='PageDown'||k==' '||k=='Enter')show(i+1);" +
               "else if(k=='ArrowLeft'||k=='ArrowUp'||k=='PageUp'||k=='Backspace')show(i-1);" +
               "else if(k=='Home')show(1);else if(k=='End')show(N);else if(k=='f'||k=='F')fs();});" +
               "document.getElementById('prev').onclick=document.getElementById('zl').onclick=function(){show(i-1)};" +
               "document.getElementById('next').onclick=document.getElementById('zr').onclick=function(){show(i+1)};" +
               "document.getElementById('fs').onclick=fs;" +
               "var sx=null;document.addEventListener('touchstart',function(e){sx=e.touches[0].clientX},{passive:true});" +
               "document.addEventListener('touchend',function(e){if(sx===null)return;var d=e.changedTouches[0].clientX-sx;sx=null;if(Math.abs(d)>50)show(d<0?i+1:i-1)});" +
               "show(parseInt(location.hash.slice(1))||1);" +
               "</script></body></html>";
    }

    public void Dispose()
    {
        // Cancelling first stops the loop, and closing the listener makes the pending
        // GetContextAsync throw, which ends it.
        _stop.Cancel();
        try { _listener.Close(); } catch { }
        // Only a PDF inside the share temp folder is removed.
        try
        {
            if (_pdfPath is not null && _pdfPath.Contains("BelteZa-share")) File.Delete(_pdfPath);
        }
        catch { }
        // A deck's images live in one temp folder of its own.
        try
        {
            // The slide files sit one folder below the folder that is deleted here, so everything
            // under that parent goes recursively. The length check keeps an empty deck from
            // indexing past the end.
            if (_slides is { Length: > 0 } && _slides[0].Contains("BelteZa-share"))
                Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(_slides[0])!)!, true);
        }
        catch { }
    }

    /// <summary>The folder under a deck's own folder that holds its slide images. Dispose deletes
    /// the folder above the first slide's, so the slides must sit one level down, never in the
    /// deck's folder itself (that would take the shared temp folder with it).</summary>
    internal static string SlideFolder(string dir) => Path.Combine(dir, "slides");

    /// <summary>ConvertWithPowerPoint for a deck in its own folder: the slides go into
    /// SlideFolder(dir). Returns the sentence for the phone (null = done) and the slide files.</summary>
    public static (string? Text, string[] Slides) RenderSlides(string deck, string dir, string pdf)
    {
        var text = ConvertWithPowerPoint(deck, pdf, SlideFolder(dir), out var slides);
        return (text, slides);
    }

    // Render each slide to a JPEG 1920 wide with PowerPoint, and save a PDF copy
    // alongside. null = done; otherwise a sentence for the phone.
    public static string? ConvertWithPowerPoint(string pptx, string pdf, string slideDir, out string[] slides)
    {
        slides = Array.Empty<string>();
        var t = Type.GetTypeFromProgID("PowerPoint.Application");
        if (t == null)
            return "PowerPoint is not installed on this PC. Save the presentation as a PDF in PowerPoint (File > Export) and share that file instead.";
        dynamic? app = null, pres = null;
        try
        {
            app = Activator.CreateInstance(t)!;
            // The deck is opened read-only and without a window.
            pres = app.Presentations.Open(pptx, true, false, false);
            double slideW = (double)pres.PageSetup.SlideWidth, slideH = (double)pres.PageSetup.SlideHeight;
            const int w = 1920;
            // The height follows the slide's aspect ratio. A 960 by 540 slide gives 1920 * 540 /
            // 960 = 1080. The Max keeps a very wide slide from rounding to 0.
            int h = Math.Max(1, (int)Math.Round(w * slideH / slideW));
            Directory.CreateDirectory(slideDir);
            int count = (int)pres.Slides.Count;
            var done = new List<string>();
            for (int i = 1; i <= count; i++)
            {
                var file = Path.Combine(slideDir, i + ".jpg");
                pres.Slides[i].Export(file, "JPG", w, h);
                done.Add(file);
            }
            // A failed PDF save is ignored, so the slides are still returned and the pdf path may
            // not exist.
            try { pres.SaveAs(pdf, 32); } catch { } // 32 = ppSaveAsPDF
            // Slides are only handed out on success. After an exception the out array stays empty,
            // although files already exported remain on disk.
            slides = done.ToArray();
            // A deck with no slides produces an empty array and a message rather than null.
            return count == 0 ? "The presentation has no slides." : null;
        }
        catch (Exception e)
        {
            return "PowerPoint could not open the file: " + e.Message.Trim();
        }
        finally
        {
            // The presentation is closed before PowerPoint quits. Each has its own guard so a
            // failed close still lets Quit run.
            try { pres?.Close(); } catch { }
            try { app?.Quit(); } catch { }
        }
    }
}
