/*
 * Hosts a locally embedded web page inside a WinForms window through WebView2. It also answers the
 * page's requests to save files. At startup the WebView2 managed assemblies are loaded from
 * embedded resources on demand, and the native loader DLL is written to a per-user folder; only
 * then does Run create the window. Run serves the page from an embedded resource at a fixed
 * virtual address and blocks every other navigation. It turns "save:" web messages into checked
 * file writes, replying "saved", "cancel" or "error". With the single argument --smoke, the window
 * is hidden, a script exercises the page, and the outcome or a timeout is written to smoke.txt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// Desktop bootstrap: WinForms host with WebView2 for the embedded invoice page.
internal static class Desktop {
    /// <summary>
    /// Per-user folder that holds the extracted loader DLL and the WebView2 user data folders.
    /// </summary>
    static string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EQaimeAZ", "Desktop");
    static bool test;
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    /// <summary>
    /// Copies a whole manifest resource into a byte array; k is the resource name, such as "loader"
    /// or "page".
    /// </summary>
    static byte[] Read(string k) { using (var s = typeof(Desktop).Assembly.GetManifestResourceStream(k)) using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); } }
    /// <summary>
    /// In smoke mode the full exception text goes to smoke.txt so no dialog blocks an unattended
    /// run; either way the process exit code becomes 1.
    /// </summary>
    static void Fail(Exception e) { if (test) File.WriteAllText("smoke.txt", e.ToString()); else MessageBox.Show(e.Message, "E-qaimə"); Environment.ExitCode = 1; }
    // A method, not a lambda: Mono loads every field type of the class that caches the lambdas, and
    // Run's cached WebView2 handlers are fields there, before this handler could be installed.
    static Assembly Resolve(object o, ResolveEventArgs e) { var n = new AssemblyName(e.Name).Name; return n == "Microsoft.Web.WebView2.Core" || n == "Microsoft.Web.WebView2.WinForms" ? Assembly.Load(Read(n)) : null; }
    [STAThread] static void Main(string[] args) {
        // Smoke mode is chosen only when "--smoke" is the one and only argument; any extra
        // argument gives the normal interactive window.
        test = args.Length == 1 && args[0] == "--smoke";
        try {
            SetProcessDPIAware(); Application.EnableVisualStyles();
            // Requests for the two WebView2 assemblies are answered from resources named by their
            // simple name; every other failed lookup returns null, so normal resolution failure
            // applies.
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            Directory.CreateDirectory(root);
            var l = Path.Combine(root, "WebView2Loader.dll"); var raw = Read("loader");
            // The loader is rewritten only when the file is missing or its bytes differ from the
            // embedded copy, so an unchanged file is left in place.
            if (!File.Exists(l) || !File.ReadAllBytes(l).SequenceEqual(raw)) File.WriteAllBytes(l, raw);
            Run();
        }
        catch (Exception e) { Fail(e); }
    }
    // Kept separate and not inlined so the WebView2 types are resolved only after the
    // AssemblyResolve handler for the embedded WebView2 assemblies has been installed.
    [MethodImpl(MethodImplOptions.NoInlining)] static void Run() {
        // This must run before the environment is created in the Shown handler, so WebView2 finds
        // the loader written by Main.
        CoreWebView2Environment.SetLoaderDllFolderPath(root);
        var form = new Form { Text = "E-qaimə", MinimumSize = new System.Drawing.Size(740, 540), Size = new System.Drawing.Size(1340, 900), StartPosition = FormStartPosition.CenterScreen, Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath) };
        // The smoke-test window is fully transparent and kept off the taskbar, yet still shown, so
        // Shown fires and the page loads.
        if (test) { form.Opacity = 0; form.ShowInTaskbar = false; } else form.WindowState = FormWindowState.Maximized;
        var web = new WebView2 { Dock = DockStyle.Fill, AllowExternalDrop = true }; form.Controls.Add(web);
        // The handler is async and nothing awaits it, so its own catch calls Fail and closes the
        // form; otherwise a startup error would be lost.
        form.Shown += async delegate {
            try {
                const string VirtualPage = "https://invoice.invalid/";
                // Smoke runs use a separate "QA" user data folder, so their storage never mixes
                // with the interactive "Profile" data.
                var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(root, test ? "QA" : "Profile"));
                await web.EnsureCoreWebView2Async(env);
                var core = web.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false; core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.NewWindowRequested += (o, e) => e.Handled = true;
                // Only the exact virtual page URI may load; links, redirects and any other address
                // are cancelled.
                core.NavigationStarting += (o, e) => { if (e.Uri != VirtualPage) e.Cancel = true; };
                // The page is served from the embedded resources.
                core.WebResourceRequested += (o, e) => e.Response = env.CreateWebResourceResponse(new MemoryStream(Read("page")), 200, "OK", "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
                // Only top-level document requests for the virtual page reach the handler above,
                // which builds a fresh stream from the "page" resource each time.
                core.AddWebResourceRequestedFilter(VirtualPage, CoreWebView2WebResourceContext.Document);
                // Captured by the save handler and used only in smoke mode to count save requests.
                var attempt = 0;
                core.WebMessageReceived += (o, e) => {
                    // WebMessageAsJson of a string message keeps its opening quote, so this
                    // matches string messages that begin with "save:" and come from the virtual
                    // page.
                    if (e.Source != VirtualPage || !e.WebMessageAsJson.StartsWith("\"save:")) return;
                    try {
                        // The payload after "save:" is split at the first newline into a file name
                        // and base64 content; without a newline, p[1] throws and the page gets
                        // "error".
                        var p = e.TryGetWebMessageAsString().Substring(5).Split(new[] { '\n' }, 2);
                        var name = Path.GetFileName(p[0]);
                        var ext = Path.GetExtension(name).ToLowerInvariant();
                        // GetFileName strips any directory part, so a name with a path differs
                        // from p[0] and is rejected, as is any extension other than the four
                        // listed.
                        if (name != p[0] || ext != ".xml" && ext != ".zip" && ext != ".xlsx" && ext != ".json") throw new InvalidDataException();
                        var bytes = Convert.FromBase64String(p[1]);
                        string path;
                        if (test) {
                            // The first save is reported as cancelled; later saves go to a fixed QA file.
                            if (++attempt == 1) { core.PostWebMessageAsString("cancel"); return; }
                            // Resolved against the current directory, like smoke.txt and
                            // qa-input.xlsx.
                            path = Path.GetFullPath("qa-output.zip");
                        } else using (var dialog = new SaveFileDialog { FileName = name, Filter = ext.Substring(1).ToUpperInvariant() + "|*" + ext, Title = "Faylı saxla", OverwritePrompt = true, RestoreDirectory = true, DefaultExt = ext.Substring(1) }) {
                            if (dialog.ShowDialog(form) != DialogResult.OK) { core.PostWebMessageAsString("cancel"); return; }
                            path = dialog.FileName;
                            // The user can type a different extension in the dialog; such a choice
                            // is refused with a message instead of being written.
                            if (!Path.GetExtension(path).Equals(ext, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Fayl uzantısı " + ext + " olmalıdır.");
                        }
                        File.WriteAllBytes(path, bytes);
                        core.PostWebMessageAsString("saved");
                    } catch (Exception error) {
                        // In both modes the page receives "error"; only interactive runs also show
                        // the message box.
                        if (!test) MessageBox.Show(form, error.Message, "Saxlama xətası");
                        core.PostWebMessageAsString("error");
                    }
                };
                if (test) {
                    core.WebMessageReceived += (o, e) => {
                        // This second handler ignores save requests. Any other message, either the
                        // script's array of check names or its error string, becomes the smoke
                        // result.
                        if (e.WebMessageAsJson.StartsWith("\"save:")) return;
                        File.WriteAllText("smoke.txt", e.WebMessageAsJson); form.Close();
                    };
                    core.NavigationCompleted += async (o, e) => {
                        // The script is built from the page's own global functions. It embeds
                        // qa-input.xlsx from the current directory as base64 and posts the outcome
                        // through chrome.webview.postMessage. The return value of
                        // ExecuteScriptAsync is not used. This handler runs on every completed
                        // navigation.
                        await core.ExecuteScriptAsync("(async()=>{try{\r\n const rows=await workbook(new Blob([Uint8Array.from(atob(template),c=>c.charCodeAt(0))]));\r\n const checks=[];\r\n restoreSnapshot(blank);\r\n function ok(a,k){if(!a)throw Error(k+' '+$('warning').textContent+' '+$('err').textContent);checks.push(k)}\r\n ok(rows[0][1].length===6,'template');\r\n const dummy=new File([Uint8Array.from(atob('" + Convert.ToBase64String(File.ReadAllBytes("qa-input.xlsx")) + "'),c=>c.charCodeAt(0))],'qa.xlsx');\r\n await loadFile(dummy);\r\n ok(items.length===4&&valid&&$('grand').textContent==='418.00 ₼','four categories');\r\n ok(items[0].id==='0012','leading zero');\r\n $('buyer').value='12345678901';$('seller').value='0987654321';$('save').click();ok(!$('review').open,'bad VOEN');\r\n $('buyer').value='1234567890';$('seller').value='1234567890';$('save').click();ok(!$('review').open,'same VOEN');\r\n $('seller').value='0987654321';$('bn').value='Alıcı';$('sn').value='Satıcı';$('note').value='A & B <test>';\r\n const put=(k,val)=>{$(k).value=val;$(k).dispatchEvent(new Event('input',{bubbles:true}))};\r\n restoreNotes();put('note','A & B <test>');put('extra','Birinci');\r\n for(const k of ['buyer','seller','bn','sn','note']){const was=$(k).value;$(k).value=' ';updateReady();ok($('save').disabled,'required '+k);$(k).value=was}\r\n put('seller','0987654322');put('note','Digər müqavilə');put('extra','Başqa');\r\n put('seller','0987654321');ok(v('note')==='A & B <test>'&&v('extra')==='Birinci','restore pair');\r\n put('extra','');put('note','Dəyişiklik');put('seller','0987654322');put('seller','0987654321');\r\n ok(!v('extra')&&v('note')==='Dəyişiklik','edit and clear');put('sn','Satıcı');put('note','A & B <test>');\r\n $('ax').click();$('road').click();$('bar').click();ok($('save').disabled,'missing taxes');\r\n for(const a of items){a.tax='0';a.rate='0';a.road='0';a.bar='00123'}\r\n items[0].tax='10';items[0].rate='10';items[0].road='2';edit();\r\n ok($('grand').textContent==='431.80 ₼','extra taxes');\r\n $('save').click();ok($('review').open&&$('invoice').innerText.includes('431.80')&&!$('invoice').innerText.includes('<?xml'),'review');\r\n ok($('package').disabled,'confirmation');$('confirm').click();$('xmlname').value='CON.xml';$('xmlname').dispatchEvent(new Event('input'));ok($('package').disabled,'rename');\r\n $('confirm').click();await $('package').onclick();ok($('warning').textContent.includes('Düzgün'),'bad name');\r\n $('xmlname').value='Qaimə Şəki.xml';const n=logs.length;await $('package').onclick();ok($('review').open&&logs.length===n&&$('warning').textContent.includes('ləğv'),'cancel');\r\n await $('package').onclick();ok(!$('review').open&&logs[0].name==='Qaimə Şəki.xml','saved');\r\n ok(read('co',{}).hasOwnProperty('1234567890'),'companies');historyView();ok($('entries').innerText.includes('Şəki'),'history');$('log').close();\r\n const original=logs[0].x, prior=logs.length;\r\n const opened=inspectXML(original);ok(!opened.issues.length&&opened.lines.length===4,'inspect XML');\r\n const zipped=await pack(original,'Qaimə Şəki.xml');\r\n ok(await readDocument(new File([zipped],'QA.zip'))===original,'inspect ZIP');\r\n ok(inspectXML(original.replace('<c9>431.80</c9>','<c9>400.00</c9>')).issues.length>0,'total discrepancy');\r\n copyEntry(logs[0]);ok(v('name').includes('surət')&&items.length===4&&logs.length===prior,'copy entry');\r\n openRow(0);$('rowForm').elements.q.value='3';$('rowForm').requestSubmit();\r\n ok(items[0].q==='3'&&logs[0].x===original&&$('grand').textContent==='490.80 ₼','edit copy');\r\n historyView();$('histFind').value='0987654321';showEntries();ok($('entries').innerText.includes('Şəki'),'search VOEN');\r\n $('histFind').value='NoMatchingInvoice';showEntries();ok($('entries').innerText.includes('tapılmadı'),'search empty');$('log').close();\r\n saveDraft();const snap=read('draft',null);restoreSnapshot(blank);restoreSnapshot(snap);ok(items[0].q==='3','draft recovery');\r\n const backup=JSON.parse(JSON.stringify(backupData()));\r\n commitRestore(planRestore(backup));ok(items[0].q==='3'&&logs[0].x===original&&co['1234567890'],'backup restore');\r\n const kept=snapshot();await loadFile(new File(['broken'],'bad.xlsx'));ok(valid&&items.length===kept.items.length&&$('filename').textContent===kept.file,'bad file preserves draft');\r\n chrome.webview.postMessage(checks)\r\n }catch(e){chrome.webview.postMessage(String(e))}})()");
                    };
                    // The WinForms timer ticks on the UI thread. After 18 seconds without a result
                    // it writes "timeout"; the IsDisposed check skips this when the result handler
                    // has already closed the form.
                    var timer = new Timer { Interval = 18000 };
                    timer.Tick += delegate { timer.Stop(); if (!form.IsDisposed) { File.WriteAllText("smoke.txt", "timeout"); form.Close(); } };
                    timer.Start();
                }
                // Navigation starts only after all handlers and the resource filter are
                // registered, so the first request is served and early messages are received.
                core.Navigate(VirtualPage);
            } catch (Exception e) { Fail(e); form.Close(); }
        };
        // Starts the message loop; the Shown handler above runs once the form first appears.
        Application.Run(form);
    }
}
