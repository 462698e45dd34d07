/*
 * Builds a self-contained HTML page that shows the startup SVG and reports its progress to the
 * host by navigating to two custom URLs. StartupNavigation recognises those URLs and StartupPage
 * cancels the navigations. The two timeouts bound how long the host waits for loading and for
 * playback.
 */
namespace LanriRix.Maui;

using System;

internal static class StartupDocument
{
    internal const string CompletedUrl = "leggio-startup://complete";
    internal const string StartedUrl = "leggio-startup://started";
    internal static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(6);
    internal static readonly TimeSpan VisualTimeout = TimeSpan.FromSeconds(5);

    public static string Create(string svg, bool dark)
    {
        // The SVG is placed inside the HTML body, so an XML declaration is cut off, up to and
        // including the first "?>".
        if (svg.StartsWith("<?xml", StringComparison.Ordinal))
            svg = svg[(svg.IndexOf("?>", StringComparison.Ordinal) + 2)..];
        // The script keeps the art hidden and paused at time zero. On the first frame it either
        // jumps to 3.26 s (reduced motion) or plays, then signals started. It signals complete
        // once, after the next frame or after 3260 ms, which matches the jump point.
        return $$"""
                 <!doctype html><html><head><meta name='viewport' content='width=device-width,initial-scale=1'><meta http-equiv='Content-Security-Policy' content="default-src 'none';style-src 'unsafe-inline';script-src 'nonce-startup'"><style>html,body{margin:0;width:100%;height:100%;overflow:hidden;background:{{(dark ? "#000" : "#fff")}};}body{display:grid;place-items:center}svg{width:min(84vmin,480px);height:auto;display:block;visibility:hidden}</style></head><body>{{svg}}<script nonce='startup'>const art=document.querySelector('svg');let sent=false;art.pauseAnimations();art.setCurrentTime(0);function done(){if(sent)return;sent=true;location.href='leggio-startup://complete';}requestAnimationFrame(()=>{const reduced=matchMedia('(prefers-reduced-motion:reduce)').matches;if(reduced)art.setCurrentTime(3.26);else art.unpauseAnimations();art.style.visibility='visible';location.href='leggio-startup://started';if(reduced)requestAnimationFrame(done);else setTimeout(done,3260);});</script></body></html>
                 """;
    }
}
