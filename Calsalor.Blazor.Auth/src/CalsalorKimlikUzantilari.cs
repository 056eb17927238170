/*
 * Registers cookie sign-in with its services and maps the form POST endpoints for sign-in,
 * second-step check, sign-out, forgotten password, reset and password change. It also adds
 * middleware that keeps flagged users on the change page. AddCalsalorKimlik must run first,
 * because MapCalsalorKimlik resolves the options singleton it stores. The cookie handler re-checks
 * each cookie through CalsalorKimlikServisi, the absolute-expiry check and an optional session
 * hook. Each endpoint checks antiforgery itself, calls the service and answers with a redirect
 * from Git, carrying codes in query values such as h, u, returnUrl and k.
 */
using Calsalor.Blazor;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Calsalor.Blazor.Auth;

/// <summary>Kimlik + oturumun Dependency Injection'a eklenmesi</summary>
public static class CalsalorKimlikUzantilari
{
    /// <summary>Cerez oturumu</summary>
    public static AuthenticationBuilder AddCalsalorKimlik(this IServiceCollection services, string cerezAdi, Action<CalsalorKimlikSecenekleri> yapilandir)
    {
        // The same options instance is registered, passed straight to the service factory and read
        // for AccessDeniedPath, so yapilandir runs once, at registration time.
        var secenekler = new CalsalorKimlikSecenekleri();
        yapilandir(secenekler);
        services.AddSingleton(secenekler);
        // TryAdd keeps a TimeProvider the host registered earlier; the service and the cookie
        // validator both resolve it from the container.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<CalsalorSifirlamaJetonu>();
        services.AddSingleton<CalsalorIkinciAdimBileti>();
        // The factory lets the audit, e-mail, message, hashing and brand collaborators be null
        // through GetService, while the user store, reset token and TimeProvider are required; a
        // missing store fails when the service is first resolved.
        services.AddSingleton(sp => new CalsalorKimlikServisi(
            sp.GetRequiredService<ICalsalorKullaniciDeposu>(), secenekler,
            sp.GetRequiredService<CalsalorSifirlamaJetonu>(),
            sp.GetService<ICalsalorKimlikDenetimi>(),
            sp.GetService<ICalsalorEpostaGonderici>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetService<ICalsalorMesajGonderici>(),
            sp.GetService<ICalsalorParolaOzetleyici>(),
            sp.GetService<CalsalorMarkaSecenekleri>()));
        services.AddCascadingAuthenticationState();
        services.AddAuthorization();      // AuthorizeView/policy icin
        // The scheme name "Cookies" is repeated as a literal in every SignIn and SignOut call
        // below, so all of them must change together.
        return services.AddAuthentication("Cookies").AddCookie(o =>
        {
            o.Cookie.Name = cerezAdi;
            o.Cookie.HttpOnly = true;
            o.Cookie.SameSite = SameSiteMode.Lax;
            // SameAsRequest marks the cookie Secure only when the request arrived over HTTPS.
            o.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
            o.LoginPath = "/giris";
            o.LogoutPath = "/cikis";
            o.AccessDeniedPath = secenekler.ErisimYokHedefi;
            // Sliding expiration renews the 8-hour lifetime on activity; the absolute limit is
            // checked separately through SuresiGecmedi during validation.
            o.ExpireTimeSpan = TimeSpan.FromHours(8);
            o.SlidingExpiration = true;
            o.Events.OnValidatePrincipal = async ctx =>
            {
                // oturum gecerliligi, mutlak sure ve oturum kancasi: biri ret verirse cerez reddedilir
                var servis = ctx.HttpContext.RequestServices.GetRequiredService<CalsalorKimlikServisi>();
                var kanca = ctx.HttpContext.RequestServices.GetService<ICalsalorOturumKancasi>();
                var zaman = ctx.HttpContext.RequestServices.GetRequiredService<TimeProvider>();
                // The checks run in order, service validity, then absolute expiry, then the hook,
                // and each is skipped once gecersiz is true, so the hook only sees sessions that
                // passed the first two.
                var gecersiz = ctx.Principal == null || !await servis.OturumGecerliMiAsync(ctx.Principal, ctx.HttpContext.RequestAborted);
                if (!gecersiz && !CalsalorOturumKarariUygulayici.SuresiGecmedi(ctx.Principal!, zaman.GetUtcNow()))
                {
                    gecersiz = true;
                }

                if (!gecersiz && kanca != null && !await kanca.GecerliMiAsync(ctx.Principal!, ctx.HttpContext,
                        ctx.HttpContext.RequestAborted))
                {
                    gecersiz = true;
                }

                if (gecersiz)
                {
                    // RejectPrincipal makes this request anonymous, and SignOutAsync also deletes
                    // the cookie so the browser stops sending it.
                    ctx.RejectPrincipal();
                    await ctx.HttpContext.SignOutAsync("Cookies");
                }
            };
        });
    }

    /// <summary>Giris, ikinci adim, cikis ve parola formlarinin POST uclari</summary>
    /// <param name="hizSiniriPolitikasi">AddRateLimiter'da tanimlanan politika adi (null = hiz siniri eklenmez)</param>
    public static IEndpointRouteBuilder MapCalsalorKimlik(this IEndpointRouteBuilder app, string? hizSiniriPolitikasi = null)
    {
        // Resolved from the root provider when routes are mapped, so AddCalsalorKimlik must
        // already have registered the options.
        var secenekler = app.ServiceProvider.GetRequiredService<CalsalorKimlikSecenekleri>();
        // anonim grup; antiforgery her uc icinde elle dogrulanir
        var kimlik = app.MapGroup(string.Empty).AllowAnonymous().DisableAntiforgery().WithOrder(-1);
        var giris = kimlik.MapPost("/giris", async (HttpContext ctx, CalsalorKimlikServisi servis, IAntiforgery af) =>
        {
            var form = await ctx.Request.ReadFormAsync(ctx.RequestAborted);
            // returnUrl is cleaned before anything else, so even the antiforgery-failure redirect
            // carries only a local path; a rejected value falls back to the app root under
            // PathBase.
            var donus = GuvenliDonus(form["returnUrl"], ctx.Request.PathBase + "/");
            if (!await af.IsRequestValidAsync(ctx))
            {
                return Git(ctx, "/giris?h=oturum&returnUrl=" + Uri.EscapeDataString(donus));
            }

            var ad = form["username"].ToString();
            var sonuc = await servis.GirisAsync(ad, form["password"], Ip(ctx), ctx.RequestAborted);
            if (!sonuc.Basarili)
            {
                // The typed username is echoed as u so the form can be refilled; every value is
                // URI-escaped, and k below is the lock end in Unix seconds.
                var geri = $"?h={sonuc.Hata}&u={Uri.EscapeDataString(ad)}&returnUrl={Uri.EscapeDataString(donus)}";
                // kilitliyse bitis zamani da iletilir
                if (sonuc.KilitBitisUtc is { } b)
                {
                    geri += $"&k={b.ToUnixTimeSeconds()}";
                }

                return Git(ctx, "/giris" + geri);
            }

            // ikinci adim gerekliyse oturum acilmadan once dogrulama bileti uretilir
            var adim = ctx.RequestServices.GetService<ICalsalorIkinciAdim>();
            // Without an ICalsalorIkinciAdim registration the second step is skipped. Otherwise no
            // cookie is issued yet: the ticket carries the user, return path and remember-me
            // choice so /giris/dogrula can finish sign-in.
            if (adim != null && await adim.GerekliMiAsync(sonuc.Kullanici, ctx.RequestAborted))
            {
                var bilet = ctx.RequestServices.GetRequiredService<CalsalorIkinciAdimBileti>().Uret(
                    sonuc.Kullanici, donus, form["remember"] == "on");
                return Git(ctx, "/giris/dogrula?t=" + Uri.EscapeDataString(bilet));
            }

            return await OturumAcAsync(ctx, servis, sonuc, donus, form["remember"] == "on");
        }).AddEndpointFilter(YalnizForm);
        // Rate limiting is attached only to the four anonymous form endpoints; /cikis and
        // /sifre-degistir get none.
        if (hizSiniriPolitikasi != null)
        {
            giris.RequireRateLimiting(hizSiniriPolitikasi);
        }

        var dogrula = kimlik.MapPost("/giris/dogrula", async (HttpContext ctx, CalsalorKimlikServisi servis, IAntiforgery af,
            CalsalorIkinciAdimBileti biletler) =>
        {
            var form = await ctx.Request.ReadFormAsync(ctx.RequestAborted);
            var bilet = form["t"].ToString();
            var cozuldu = biletler.Coz(bilet);
            var adim = ctx.RequestServices.GetService<ICalsalorIkinciAdim>();
            // A ticket Coz cannot decode, or a missing second-step service, sends the user back to
            // sign-in with JetonGecersiz.
            if (cozuldu == null || adim == null)
            {
                return Git(ctx, "/giris?h=JetonGecersiz");
            }

            // The ticket is decoded before the antiforgery check so that a failed check can return
            // to the same ticket page; damga from the ticket is handed on to IkinciAdimAsync.
            var (ad, damga, donus, hatirla) = cozuldu.Value;
            var geri = "/giris/dogrula?t=" + Uri.EscapeDataString(bilet);
            if (!await af.IsRequestValidAsync(ctx))
            {
                return Git(ctx, geri + "&h=oturum");
            }

            var s = await servis.IkinciAdimAsync(ad, damga, form["code"], adim, Ip(ctx), ctx.RequestAborted);
            if (s.Basarili)
            {
                return await OturumAcAsync(ctx, servis, s, donus, hatirla);
            }

            // yanlis kod: ayni bilet yeniden denenebilsin; diger hata/kilit: giris
            if (s.Hata == "KodHatali")
            {
                return Git(ctx, geri + "&h=KodHatali");
            }

            var hata = $"?h={s.Hata}&u={Uri.EscapeDataString(ad)}&returnUrl={Uri.EscapeDataString(donus)}";
            if (s.KilitBitisUtc is { } b)
            {
                hata += $"&k={b.ToUnixTimeSeconds()}";
            }

            return Git(ctx, "/giris" + hata);
        }).AddEndpointFilter(YalnizForm);
        if (hizSiniriPolitikasi != null)
        {
            dogrula.RequireRateLimiting(hizSiniriPolitikasi);
        }

        kimlik.MapPost("/cikis", async (HttpContext ctx, IAntiforgery af, IServiceProvider sp) =>
        {
            if (!await af.IsRequestValidAsync(ctx))
            {
                return Git(ctx, "/");
            }

            // The name is read before signing out, since the principal is cleared afterwards. An
            // audit entry is written only for a named user with an ICalsalorKimlikDenetimi
            // registered; otherwise the await is a no-op.
            var ad = ctx.User.Identity?.Name;
            await ctx.SignOutAsync("Cookies");
            if (ad != null)
            {
                await (sp.GetService<ICalsalorKimlikDenetimi>()?.YazAsync(new CalsalorKimlikOlayi(
                    DateTimeOffset.UtcNow, "LOGOUT", ad, true, string.Empty, Ip(ctx))) ?? Task.CompletedTask);
            }

            return Git(ctx, "/giris?b=cikis");
        });

        var unuttum = kimlik.MapPost("/sifremi-unuttum", async (HttpContext ctx, CalsalorKimlikServisi servis,
            IAntiforgery af, IServer sunucu) =>
        {
            if (!await af.IsRequestValidAsync(ctx))
            {
                return Git(ctx, "/sifremi-unuttum?h=oturum");
            }

            var form = await ctx.Request.ReadFormAsync(ctx.RequestAborted);
            // GenelAdres, when set, is used for the link in the message, else the address the
            // server listens on, never the request's Host header, which the sender chooses; a
            // trailing slash is trimmed so the path is not doubled.
            var kok = string.IsNullOrWhiteSpace(secenekler.GenelAdres)
                ? $"{sunucu.Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault()}{ctx.Request.PathBase}"
                : secenekler.GenelAdres.TrimEnd('/');
            // Any value other than "whatsapp", in any letter case, and a missing field, select
            // e-mail.
            var kanal = string.Equals(form["kanal"], "whatsapp", StringComparison.OrdinalIgnoreCase)
                ? CalsalorSifirlamaKanali.WhatsApp : CalsalorSifirlamaKanali.Eposta;
            // The service gets a link builder rather than a URL, so it can insert the token it
            // creates; the call's outcome is not read, and the same sent page follows.
            await servis.SifremiUnuttumAsync(form["identity"], kanal, Ip(ctx),
                jeton => kok + "/sifre-sifirla?t=" + Uri.EscapeDataString(jeton), ctx.RequestAborted);
            return Git(ctx, "/sifremi-unuttum?b=gonderildi" + (kanal == CalsalorSifirlamaKanali.WhatsApp ? "&c=whatsapp" : ""));
        }).AddEndpointFilter(YalnizForm);
        if (hizSiniriPolitikasi != null)
        {
            unuttum.RequireRateLimiting(hizSiniriPolitikasi);
        }

        var sifirla = kimlik.MapPost("/sifre-sifirla", async (HttpContext ctx, CalsalorKimlikServisi servis,
            IAntiforgery af) =>
        {
            var form = await ctx.Request.ReadFormAsync(ctx.RequestAborted);
            var jeton = form["token"].ToString();
            var geri = "/sifre-sifirla?t=" + Uri.EscapeDataString(jeton);
            if (!await af.IsRequestValidAsync(ctx))
            {
                return Git(ctx, geri + "&h=oturum");
            }

            var s = await servis.SifirlaAsync(jeton, form["newPassword"], form["confirmPassword"], Ip(ctx), ctx.RequestAborted);
            // Error codes are joined with commas into h; on failure the token stays in the URL so
            // the same link can be retried.
            return s.Basarili ? Git(ctx, "/giris?b=sifirlandi") : Git(ctx, geri + "&h=" + string.Join(',', s.Hatalar));
        }).AddEndpointFilter(YalnizForm);
        if (hizSiniriPolitikasi != null)
        {
            sifirla.RequireRateLimiting(hizSiniriPolitikasi);
        }

        // Mapped on app rather than the anonymous group, so RequireAuthorization takes effect;
        // antiforgery disabling and order are set again because group settings do not reach it.
        app.MapPost("/sifre-degistir", async (HttpContext ctx, CalsalorKimlikServisi servis, IAntiforgery af) =>
        {
            if (!await af.IsRequestValidAsync(ctx))
            {
                return Git(ctx, "/sifre-degistir?h=oturum");
            }

            var form = await ctx.Request.ReadFormAsync(ctx.RequestAborted);
            // The name comes from the authenticated cookie, which RequireAuthorization guarantees
            // here.
            var s = await servis.ParolaDegistirAsync(ctx.User.Identity!.Name!, form["currentPassword"], form["newPassword"], form["confirmPassword"], ctx.RequestAborted);
            if (!s.Basarili)
            {
                return Git(ctx, "/sifre-degistir?h=" + string.Join(',', s.Hatalar));
            }

            // After a successful change the cookie is removed and the user must sign in with the
            // new password.
            await ctx.SignOutAsync("Cookies");
            return Git(ctx, "/giris?b=degisti");
        }).RequireAuthorization().DisableAntiforgery().WithOrder(-1).AddEndpointFilter(YalnizForm);
        return app;
    }

    private static System.Threading.Tasks.ValueTask<object?> YalnizForm(
        Microsoft.AspNetCore.Http.EndpointFilterInvocationContext c, Microsoft.AspNetCore.Http.EndpointFilterDelegate next)
    {
        // form olmayan POST dogrudan 415
        if (!c.HttpContext.Request.HasFormContentType)
        {
            // Short-circuits without calling next, so the handler never runs for such a request.
            return System.Threading.Tasks.ValueTask.FromResult<object?>(Results.StatusCode(415));
        }

        return next(c);
    }

    /// <summary>Parola degistirmesi gereken kullaniciyi serbest yollar disinda /sifre-degistir'e yonlendirir;
    /// host ek serbest yollar verebilir</summary>
    public static IApplicationBuilder UseCalsalorParolaDegisimZorlamasi(this IApplicationBuilder app, params string[] ekSerbestYollar)
    {
        return app.Use(async (ctx, next) =>
        {
            // Only signed-in users with the claim value "1" are restricted; the list is rebuilt
            // per request with the host's extra paths appended.
            if (ctx.User.Identity?.IsAuthenticated == true && ctx.User.HasClaim("calsalor:parola-degismeli", "1"))
            {
                var serbest = new List<string> { "/sifre-degistir", "/cikis", "/_framework", "/_blazor", "/_content",
                    "/css", "/js", "/lib", "/fonts", "/favicon.ico", "/healthz" };
                serbest.AddRange(ekSerbestYollar);
                // Matching is by path segment and ignores case: "/css" allows "/CSS/site.css" but
                // not "/cssx".
                if (!serbest.ToArray().Any(p => ctx.Request.Path.StartsWithSegments(p, StringComparison.OrdinalIgnoreCase)))
                {
                    // PathBase is kept so the redirect works under a sub-path, and zorunlu=1 is
                    // added.
                    ctx.Response.Redirect($"{ctx.Request.PathBase}{"/sifre-degistir"}?zorunlu=1");
                    return;
                }
            }

            await next();
        });
    }

    /// <summary>Acik yonlendirme korumasi: yalniz '/' ile baslayan yerel yol, '//' ve '/\' yok, kontrol karakteri yok</summary>
    public static string GuvenliDonus(string? donus, string varsayilan)
    {
        return string.IsNullOrWhiteSpace(donus) || donus[0] != '/' || donus.Any(char.IsControl) ||
            (donus.Length > 1 && (donus[1] == '/' || donus[1] == '\\')) ? varsayilan : donus;
    }

    private static async Task<IResult> OturumAcAsync(HttpContext ctx, CalsalorKimlikServisi servis,
        CalsalorGirisSonucu sonuc, string donus, bool hatirla)
    {
        var ad = sonuc.Kullanici.KullaniciAdi;
        // karar stays null when no hook is registered, and Isle and Ozellikler then receive null.
        CalsalorOturumKarari? karar = null;
        var kanca = ctx.RequestServices.GetService<ICalsalorOturumKancasi>();
        if (kanca != null)
        {
            karar = await kanca.GiristeAsync(sonuc.Kullanici, ctx, ctx.RequestAborted);
            if (!karar.Izin)
            {
                // A refusal with no Hata falls back to SureDoldu; username and return path are
                // carried as on a failed password.
                return Git(ctx, "/giris" + $"?h={Uri.EscapeDataString(karar.Hata ?? "SureDoldu")}&u={Uri.EscapeDataString(ad)}&returnUrl={Uri.EscapeDataString(donus)}");
            }
        }

        // The service builds the principal, the hook's decision adjusts it, and cookie properties
        // come from that decision plus remember-me.
        var principal = CalsalorOturumKarariUygulayici.Isle(servis.PrincipalOlustur(sonuc.Kullanici, "Cookies"), karar);
        await ctx.SignInAsync("Cookies", principal, CalsalorOturumKarariUygulayici.Ozellikler(karar, hatirla));
        // A user flagged for a password change is sent to the change page instead of donus, with
        // the cookie already set.
        return sonuc.ParolaDegismeli ? Git(ctx, "/sifre-degistir?zorunlu=1") : Results.Redirect(donus, false);
    }

    /// <summary>
    /// Prefixes PathBase so redirects work under a sub-path; false makes it a temporary 302.
    /// </summary>
    private static IResult Git(HttpContext ctx, string yol) => Results.Redirect($"{ctx.Request.PathBase}{yol}", false);
    /// <summary>
    /// Null when the remote address is unknown.
    /// </summary>
    private static string? Ip(HttpContext ctx) => ctx.Connection.RemoteIpAddress?.ToString();
}
