using System.Globalization;
using System.Reflection;
using ERP.Core.Exceptions;
using Microsoft.CSharp.RuntimeBinder;

namespace ERP.Providers.Lobjects;

/// <summary>
/// Logo <c>Lobjects</c> COM veri nesneleri icin late-binding erisim gecidi.
///
/// Alan yazimi sirayla named property, <c>DataFields.FieldByName</c>/<c>DBFieldByName</c> ve
/// nesnenin kendi <c>FieldByName</c>/<c>DBFieldByName</c> yollarini dener; hicbiri tutmazsa
/// ACIK <see cref="ErpProviderException"/> firlatilir (denenen yollar mesajda listelenir).
///
/// Satir koleksiyonu (<c>TRANSACTIONS</c>/<c>LINES</c>) bulunur, yeni satir eklenir ve
/// satirlar temizlenir.
/// </summary>
internal static class LobjectsDataAccess
{
    /// <summary>
    /// Alan adina gore deger yazar. Sira: named property (<c>SetProperty</c>) →
    /// <c>DataFields.FieldByName(x).Value</c> → <c>DataFields.DBFieldByName(x).Value</c> →
    /// <c>FieldByName(x).Value</c> → <c>DBFieldByName(x).Value</c>; alan yollarinda ad buyuk harfe
    /// cevrilir. Hepsi basarisizsa → <see cref="ErpProviderException"/> (denenen yollar toplanir).
    /// </summary>
    public static void SetShorthand(dynamic dataObj, string propertyName, object? value)
    {
        // The dynamic argument is cast to object so that ThrowIfNull binds statically instead of
        // being resolved at runtime.
        ArgumentNullException.ThrowIfNull((object?)dataObj);
        ArgumentException.ThrowIfNullOrWhiteSpace(propertyName);

        // The name is upper-cased only for the FieldByName and DBFieldByName paths. The
        // named-property path in step 1 uses propertyName exactly as passed in.
        string upperName = propertyName.ToUpperInvariant();
        var attempted = new List<string>(5);
        Exception? last = null;
        // 1) salt property (var olan alanlar icin)
        try
        {
            ((object)dataObj).GetType().InvokeMember(
                propertyName,
                BindingFlags.SetProperty,
                binder: null,
                target: dataObj,
                args: new object[] { value },
                culture: CultureInfo.InvariantCulture);
            // Every path returns on its first success. A later path runs only if every earlier one
            // threw, so a value is written at most once.
            return;
        }
        catch (Exception ex)
        {
            last = ex;
            // InvokeMember wraps errors raised by the member in TargetInvocationException, so the
            // message is taken from the inner exception.
            attempted.Add("property: " + Unwrap(ex).Message);
        }
        // 2) DataFields.FieldByName(x).Value = val
        try
        {
            dynamic fbn = dataObj.DataFields.FieldByName(upperName);
            fbn.Value = value;
            return;
        }
        catch (Exception ex) { last = ex; attempted.Add("DataFields.FieldByName: " + Unwrap(ex).Message); }
        // 3) DataFields.DBFieldByName(x).Value = val
        try
        {
            dynamic dbFbn = dataObj.DataFields.DBFieldByName(upperName);
            dbFbn.Value = value;
            return;
        }
        catch (Exception ex) { last = ex; attempted.Add("DataFields.DBFieldByName: " + Unwrap(ex).Message); }
        // 4) nesnenin kendi FieldByName(x).Value = val
        try
        {
            dynamic fbn = dataObj.FieldByName(upperName);
            fbn.Value = value;
            return;
        }
        catch (Exception ex) { last = ex; attempted.Add("FieldByName: " + Unwrap(ex).Message); }
        // 5) nesnenin kendi DBFieldByName(x).Value = val
        try
        {
            dynamic dbFbn = dataObj.DBFieldByName(upperName);
            dbFbn.Value = value;
            return;
        }
        catch (Exception ex) { last = ex; attempted.Add("DBFieldByName: " + Unwrap(ex).Message); }

        // The message lists every path that was tried and why it failed. Only the last exception
        // is kept as the inner exception.
        throw new ErpProviderException(
            $"Property/Field '{propertyName}' set basarisiz — alan adi bu veri nesnesinde yok (XML ya da SQL kolon adi olmali; " +
            $"--inspect-dataobject / lobjects.diag.inspect ile listelenir). Denenen yollar: {string.Join(" | ", attempted)}",
            last);
    }

    /// <summary>
    /// Aday alan adlari sirayla <see cref="SetShorthand"/> ile denenir; ilk basarili yazimda biter.
    /// Hicbiri tutmazsa son hatayla <see cref="ErpProviderException"/> firlatilir.
    /// </summary>
    public static void SetFirst(dynamic dataObj, object? value, params string[] candidates)
    {
        ArgumentNullException.ThrowIfNull((object?)dataObj);
        if (candidates is null || candidates.Length == 0)
        {
            throw new ArgumentException("candidates bos olamaz", nameof(candidates));
        }

        var attempted = new List<string>(candidates.Length);
        Exception? lastEx = null;
        foreach (string cand in candidates)
        {
            try
            {
                // Each candidate runs the full five-path search in SetShorthand. With 3
                // candidates, up to 15 writes can be attempted before the method throws.
                SetShorthand(dataObj, cand, value);
                return;
            }
            catch (Exception ex)
            {
                lastEx = ex;
                // Only the candidate names are recorded here. The per-path details are kept only
                // inside lastEx, and only for the last candidate.
                attempted.Add($"'{cand}'");
            }
        }

        // lastEx cannot be null at this point: candidates is non-empty, and every iteration either
        // returns or sets lastEx.
        throw new ErpProviderException(
            "Alan yazilamadi: adaylar " + string.Join(", ", attempted) +
            " bu veri nesnesinde yok. Son hata: " + lastEx!.Message,
            lastEx);
    }

    /// <summary>
    /// Satir nesnesine alan yazimi. Sira: <c>FieldByName(X).Value</c> → <c>DBFieldByName(X).Value</c>
    /// → satir indeksleyicisi <c>line[X].Value</c> → named property (<c>SetProperty</c>); X buyuk harfe
    /// cevrilmis alan adidir.
    /// </summary>
    public static void SetLineField(dynamic line, string fieldName, object? value)
    {
        ArgumentNullException.ThrowIfNull((object?)line);
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);

        // Only the last failure survives. The error message therefore shows why the named-property
        // path failed, not why the earlier paths failed.
        Exception? failure = null;
        // 1) satir nesnesinin FieldByName'i
        try
        {
            dynamic field = line.FieldByName(fieldName.ToUpperInvariant());
            field.Value = value;
            return;
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        // 1b) DBFieldByName
        try
        {
            dynamic dbField = line.DBFieldByName(fieldName.ToUpperInvariant());
            dbField.Value = value;
            return;
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        // 2) satir nesnesinin indeksleyicisi — alan adiyla Value yazar
        try
        {
            dynamic fields = line[fieldName.ToUpperInvariant()];
            fields.Value = value;
            return;
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        // 3) Named property — PropertyPut
        try
        {
            ((object)line).GetType().InvokeMember(
                fieldName,
                BindingFlags.SetProperty,
                binder: null,
                target: line,
                args: new object[] { value },
                culture: CultureInfo.InvariantCulture);
            return;
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        throw new ErpProviderException(
            $"Sub-line field '{fieldName}' set basarisiz: {Unwrap(failure!).Message}",
            failure);
    }

    /// <summary>
    /// An exception is unwrapped only when it is a TargetInvocationException that has an inner
    /// exception; any other exception is returned unchanged.
    /// </summary>
    private static Exception Unwrap(Exception ex) =>
        ex is System.Reflection.TargetInvocationException && ex.InnerException is not null ? ex.InnerException : ex;

    /// <summary>
    /// Eski ad; dogrudan <see cref="SetShorthand"/>'a yonlendirir.
    /// </summary>
    [Obsolete("SetShorthand kullan. SetField sadece DataFields fallback.")]
    public static void SetField(dynamic dataObj, string fieldName, object? value) => SetShorthand(dataObj, fieldName, value);

    /// <summary>
    /// Aday adlar yalnizca named property (<c>SetProperty</c>) olarak sirayla denenir; ilk basarili
    /// yazimda biter. Hicbiri tutmazsa son hatayla <see cref="ErpProviderException"/> firlatilir.
    /// </summary>
    public static void SetShorthandAny(object dataObj, dynamic value, params string[] candidates)
    {
        ArgumentNullException.ThrowIfNull(dataObj);
        ArgumentNullException.ThrowIfNull(candidates);
        // A null candidates array is rejected before this check, so an empty array gets its own,
        // separate exception.
        if (candidates.Length == 0)
        {
            throw new ArgumentException("candidates bos olamaz", nameof(candidates));
        }

        Exception? lastError = null;
        foreach (string candidate in candidates)
        {
            try
            {
                // Unlike SetShorthand, this method never tries the FieldByName paths, and the
                // candidate names are used without upper-casing.
                dataObj.GetType().InvokeMember(
                    candidate,
                    BindingFlags.SetProperty,
                    binder: null,
                    target: dataObj,
                    args: new object[] { value },
                    culture: CultureInfo.InvariantCulture);
                return;
            }
            catch (Exception ex)
            {
                lastError = ex;
                // Bu aday calismadi — siradaki aday denenir.
            }
        }

        throw new ErpProviderException(
            "Hicbir property candidate calismadi (" + string.Join("|", candidates) + "): " +
            (lastError?.Message ?? "(yok)"),
            lastError);
    }

    /// <summary>
    /// Satir koleksiyonuna yeni satir ekler ve son satiri (Count - 1 indeksli) dondurur.
    /// </summary>
    public static object AppendNewLine(dynamic dataObj)
    {
        ArgumentNullException.ThrowIfNull((object?)dataObj);

        // The lookup order is DataFields TRANSACTIONS, then DataFields LINES, then the object's
        // own TRANSACTIONS and Lines members.
        object? lines = TryGetLines(dataObj);
        if (lines is null)
        {
            throw new ErpProviderException("Lines/TRANSACTIONS collection bulunamadi.");
        }

        // Sirayla dene: AppendLine → Append → AddNew.
        try
        {
            dynamic l = lines;
            // Only if a method throws is the next one tried, so exactly one append method runs.
            l.AppendLine();
        }
        catch
        {
            try
            {
                dynamic l = lines;
                l.Append();
            }
            catch
            {
                try
                {
                    dynamic l = lines;
                    l.AddNew();
                }
                catch (Exception ex)
                {
                    throw new ErpProviderException("Lines append basarisiz: " + ex.Message, ex);
                }
            }
        }

        // Count is read after the append, so the returned line is the last one in the collection;
        // this assumes AppendLine, Append and AddNew each add the new line at the end.
        int count = (int)((dynamic)lines).Count;
        return ((dynamic)lines)[count - 1];
    }

    /// <summary>
    /// Satir koleksiyonundaki tum satirlari siler ve silinen satir sayisini dondurur.
    ///
    ///   1. Lines (ya da TRANSACTIONS) koleksiyonu bulunur; yoksa hata
    ///   2. Clear() denenir; sonra Count 0 ise biter
    ///   3. degilse sondan basa tek tek: DeleteLine(i) / Delete(i) / lines[i].Delete() / Remove(i).
    ///      Hicbiri calismazsa ya da sonunda satir kalirsa NET hata.
    /// </summary>
    public static int ClearLines(dynamic dataObj)
    {
        ArgumentNullException.ThrowIfNull((object?)dataObj);

        object? lines = TryGetLines(dataObj);
        if (lines is null)
        {
            throw new ErpProviderException("Lines/TRANSACTIONS collection bulunamadi.");
        }

        // An empty collection returns 0 straight away, so Clear is never called on it.
        int before = ReadLineCount(lines);
        if (before == 0)
        {
            return 0;
        }

        // 2) Toptan Clear dene. Clear() fiilen 0 birakmiyorsa 3'e dus.
        try
        {
            dynamic l = lines!;
            l.Clear();
            // Clear() can return without error and still leave lines behind, so the count is read
            // again and only an actual zero counts as success.
            if (ReadLineCount(lines!) == 0)
            {
                return before;
            }
        }
        catch
        {
            // 3'e dus.
        }

        // 3) Tek tek sondan basa.
        for (int i = before - 1; i >= 0; i--)
        {
            if (!TryDeleteLineAt(lines!, i))
            {
                throw new ErpProviderException(
                    $"Satir silinemedi (index={i}): Logo COM satir silme yuzeyi bulunamadi " +
                    $"(Clear/DeleteLine/Delete/Remove denendi).");
            }
        }

        // Each delete call can return without error and still leave lines behind, so the count is
        // checked once more after the loop.
        int after = ReadLineCount(lines!);
        if (after != 0)
        {
            throw new ErpProviderException(
                $"Satirlar temizlenemedi: {after} satir kaldi.");
        }

        return before;
    }

    private static int ReadLineCount(object lines)
    {
        try
        {
            dynamic l = lines;
            // A failure to read Count is turned into ErpProviderException, including when it
            // happens inside the catch-free delete loop.
            return (int)l.Count;
        }
        catch (Exception ex)
        {
            throw new ErpProviderException("Lines.Count okunamadi: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Returns true on the first call that does not throw; it does not check that the line was
    /// actually removed. ClearLines checks the count afterwards.
    /// </summary>
    private static bool TryDeleteLineAt(object lines, int index)
    {
        // Sirayla dene: DeleteLine(i) → Delete(i) → lines[i].Delete() → Remove(i);
        // ilk hatasiz cagrida true, hicbiri calismazsa false.
        try
        {
            dynamic l = lines;
            l.DeleteLine(index);
            return true;
        }
        catch
        {
        }

        try
        {
            dynamic l = lines;
            l.Delete(index);
            return true;
        }
        catch
        {
        }

        try
        {
            dynamic l = lines;
            // Indeksleyiciyle satiri al, satirin kendi Delete'ini cagir.
            l[index].Delete();
            return true;
        }
        catch
        {
        }

        try
        {
            dynamic l = lines;
            l.Remove(index);
            return true;
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Adlar sirayla <c>dataObj.DataFields.FieldByName(ad).Lines</c> ile denenir; ilk null olmayan doner.
    /// </summary>
    public static object? TryGetSubLines(dynamic dataObj, params string[] names)
    {
        // A null names array makes foreach throw NullReferenceException. An empty array returns
        // null.
        foreach (string n in names)
        {
            try
            {
                // A Lines value of null is treated like a failure, and the next name is tried.
                object? sub = dataObj.DataFields.FieldByName(n).Lines;
                if (sub is not null)
                {
                    return sub;
                }
            }
            catch
            {
                // Try next path
            }
        }

        return null;
    }

    public static object? TryGetLineSubLines(dynamic line, params string[] names)
    {
        foreach (string n in names)
        {
            try
            {
                object? sub = line.FieldByName(n).Lines;
                if (sub is not null)
                {
                    return sub;
                }
            }
            catch
            {
                // Next path
            }
        }

        return null;
    }

    /// <summary>
    /// Lines veya TRANSACTIONS koleksiyonu — once DataFields alanlarinin Lines'i, sonra nesnenin
    /// kendi TRANSACTIONS / Lines uyeleri.
    /// </summary>
    private static object? TryGetLines(dynamic dataObj)
    {
        try
        {
            // A path that returns null without throwing ends the search here, and the later paths
            // are not tried.
            return dataObj.DataFields.FieldByName("TRANSACTIONS").Lines;
        }
        catch
        {
        }

        try
        {
            return dataObj.DataFields.FieldByName("LINES").Lines;
        }
        catch
        {
        }

        try
        {
            return dataObj.TRANSACTIONS;
        }
        catch
        {
        }

        try
        {
            return dataObj.Lines;
        }
        catch
        {
        }

        return null;
    }
}
