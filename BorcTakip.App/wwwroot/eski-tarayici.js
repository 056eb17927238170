// Eski tarayıcı uyarısı: Blazor'un istediği özellikler (ES2017, fetch, WebSocket) yoksa sayfanın başına not düşer.
(function () {
    var eski = !window.fetch || !window.WebSocket || !window.Promise || !Object.entries;
    if (!eski) return;
    document.addEventListener('DOMContentLoaded', function () {
        var d = document.createElement('div');
        d.setAttribute('role', 'alert');
        d.style.cssText = 'padding:12px;background:#fff3cd;color:#664d03;font:14px sans-serif;text-align:center';
        d.textContent = 'Bu tarayıcı desteklenmiyor. Lütfen güncel bir tarayıcı (Edge, Chrome, Firefox) kullanın.';
        document.body.insertBefore(d, document.body.firstChild);
    });
})();
