using System.Collections;

namespace ERP.Providers.Lobjects;

/// <summary>Tek bir anahtarı, anahtar listesi bekleyen okuyuculara tek öğeli liste olarak verir.</summary>
internal readonly record struct RefKey<T>(T Value) : IReadOnlyList<T>
{
    public int Count => 1;

    public T this[int index] => index == 0 ? Value : throw new ArgumentOutOfRangeException(nameof(index));

    public IEnumerator<T> GetEnumerator()
    {
        yield return Value;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
