// Çevrimdışı lisans istek dosyasını tarayıcıda indirir (CevrimdisiLisans: obtazaIndir(ad, base64)).
window.obtazaIndir = function (ad, base64) {
    var ikili = atob(base64);
    var bayt = new Uint8Array(ikili.length);
    for (var i = 0; i < ikili.length; i++) bayt[i] = ikili.charCodeAt(i);
    var url = URL.createObjectURL(new Blob([bayt], { type: 'application/json' }));
    var a = document.createElement('a');
    a.href = url;
    a.download = ad;
    document.body.appendChild(a);
    a.click();
    a.remove();
    setTimeout(function () { URL.revokeObjectURL(url); }, 0);
};
