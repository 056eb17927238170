// flatpickr'ı giriş kutularına bağlar; seçilen gün "yyyy-MM-dd" olarak .NET'e bildirilir.
(function () {
    function ayar(ek) {
        var o = { dateFormat: 'd.m.Y', allowInput: false };
        if (window.flatpickr && flatpickr.l10ns && flatpickr.l10ns.tr) o.locale = flatpickr.l10ns.tr;
        for (var k in ek) o[k] = ek[k];
        return o;
    }
    function iso(d) { return d ? flatpickr.formatDate(d, 'Y-m-d') : null; }
    // .NET'ten gelen gün "yyyy-MM-dd"; kutunun gösterim biçimiyle karışmasın diye açıkça çözülür.
    function gun(s) { return s ? flatpickr.parseDate(s, 'Y-m-d') : null; }

    window.calsalorDate = {
        // Tek gün: OnDatePicked(key, isFrom, iso) — boşaltılınca iso boş metin.
        attach: function (el, ref, key, isFrom, value) {
            if (!el || !window.flatpickr) return;
            window.calsalorDate.detach(el);
            flatpickr(el, ayar({
                defaultDate: gun(value),
                onChange: function (d) { ref.invokeMethodAsync('OnDatePicked', key, isFrom, iso(d[0]) || ''); }
            }));
        },
        // Aralık: OnRangePicked(basIso, bitIso) — tek gün seçiliyken bitiş null.
        attachRange: function (el, ref, bas, bit) {
            if (!el || !window.flatpickr) return;
            window.calsalorDate.detach(el);
            flatpickr(el, ayar({
                mode: 'range',
                defaultDate: [gun(bas), gun(bit)].filter(function (x) { return x; }),
                onChange: function (d) { ref.invokeMethodAsync('OnRangePicked', iso(d[0]), iso(d[1])); }
            }));
        },
        detach: function (el) {
            if (el && el._flatpickr) el._flatpickr.destroy();
        }
    };
})();
