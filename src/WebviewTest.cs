/*
 * Adds a Utils debug-menu entry that opens a sample web page in a Webview and reports its result.
 */
using common;
using UnityEngine;

class WebviewTest{
    [FloatingDebug.ItemAttribute("Utils", "WebviewOpen")]
    static void WebviewOpen () {
        var webview = new Webview ();
        webview.OpenUrl ("http://203.0.113.38/webview/sample.html", delegate ( Webview.OP op, string content ) {
            // The callback toasts the returned operation and content together.
            Toast.Show ("webview return " + op + ":" + content);
        });
    }
}
