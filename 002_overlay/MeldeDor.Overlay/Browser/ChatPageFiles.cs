namespace MeldeDor.Overlay;

/// <summary>The built-in chat page, served at <c>package://meldedor-chat/</c> from this
/// assembly rather than from a server's packages. Through window.mp it takes the calls
/// <c>chat:push(text)</c>, <c>chat:clear()</c>, <c>chat:activate(open)</c> and
/// <c>chat:show(shown)</c>, and it triggers <c>chatInput(open)</c> when its line opens or
/// closes and <c>chatSend(text)</c> when a line is sent.</summary>
internal static class ChatPageFiles
{
    private const string Host = "meldedor-chat";

    public static bool IsChatHost(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.Scheme == "package" && u.Host == Host;

    /// <summary>The file's text and its content type, or false when the page has no such file.</summary>
    public static bool TryGet(string uri, out string text, out string contentType)
    {
        text = contentType = "";
        if (!IsChatHost(uri) || new Uri(uri).AbsolutePath is not ("/" or "/index.html")) return false;
        text = Page;
        contentType = "text/html; charset=utf-8";
        return true;
    }

    private const string Page = """
        <!doctype html>
        <html><head><meta charset="utf-8"><title>chat</title>
        <style>
          html, body { margin: 0; background: transparent; font: 15px sans-serif; color: #fff; }
          #chat { position: fixed; left: 1.5vw; top: 2vh; width: 34vw; }
          #lines { max-height: 30vh; overflow: hidden; text-shadow: 0 0 3px #000; }
          #lines div { padding: 1px 0; overflow-wrap: anywhere; }
          #line { display: none; width: 100%; box-sizing: border-box; margin-top: 4px; padding: 4px;
                  border: 0; background: rgba(0,0,0,.6); color: #fff; font: inherit; }
        </style></head>
        <body><div id="chat"><div id="lines"></div><input id="line" maxlength="256"></div>
        <script>
          const chat = document.getElementById('chat');
          const lines = document.getElementById('lines');
          const line = document.getElementById('line');
          let open = false;
          const activate = (on) => {
            on = !!on;
            if (on === open) { return; }
            open = on;
            line.style.display = on ? 'block' : 'none';
            if (on) { line.focus(); } else { line.value = ''; line.blur(); }
            mp.trigger('chatInput', on);
          };
          mp.events.add('chat:push', (text) => {
            const d = document.createElement('div');
            d.textContent = String(text);
            lines.appendChild(d);
            while (lines.childElementCount > 50) { lines.firstChild.remove(); }
            lines.scrollTop = lines.scrollHeight;
          });
          mp.events.add('chat:clear', () => { lines.textContent = ''; });
          mp.events.add('chat:activate', activate);
          mp.events.add('chat:show', (shown) => { chat.style.display = shown ? 'block' : 'none'; if (!shown) { activate(false); } });
          line.addEventListener('keydown', (e) => {
            if (e.key === 'Escape') { activate(false); }
            else if (e.key === 'Enter') {
              const text = line.value.trim();
              if (text) { mp.trigger('chatSend', text); }
              activate(false);
            }
          });
        </script></body></html>
        """;
}
