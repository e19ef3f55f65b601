/*
 * Maps server profile slugs to display records. The three catalog slugs get fixed Russian titles,
 * hints and RAM sizes; any other slug takes its title from the server name or the slug itself.
 * Order sorts any list so that catalog profiles come first in catalog order, followed by the rest
 * in their input order. RamLabel turns megabytes into a Russian-formatted gigabyte label.
 */
using System.Globalization;

namespace Gml.Launcher.Core.CaldaRio;

/// <summary>
/// Профиль GML с понятным названием и подсказкой вместо слага.
/// </summary>
public sealed record HfProfileInfo(string GmlName, string Title, string Hint, int RamMb, bool Known);

/// <summary>
/// Каталог известных профилей.
/// </summary>
public static class ProfileCatalog
{
	public const string Normal = "CaldaRio";
	public const string LowPc = "CaldaRio-LowPC";
	public const string Shaders = "CaldaRio-Shaders";

	/// <summary>
	/// Порядок показа: обычный — по умолчанию, слабый ПК — вторым.
	/// </summary>
	public static IReadOnlyList<HfProfileInfo> Known { get; } = new[]
	{
		new HfProfileInfo(Normal,
			"Обычный",
			"Полная дальность и все корабли. Для большинства ПК.",
			6 * 1024, true),
		new HfProfileInfo(LowPc,
			"Слабый ПК",
			"Короче дальность, легче графика. Для ноутбуков и ПК до 8 ГБ.",
			4 * 1024, true),
		new HfProfileInfo(Shaders,
			"Шейдеры",
			"Красиво: живой свет и вода. Нужна мощная видеокарта.",
			8 * 1024, true),
	};

	/// <summary>
	/// Понятное имя из каталога, иначе имя с сервера,
	/// а если и его нет — слаг.
	/// </summary>
	public static HfProfileInfo For(string gmlName, string displayName, int recommendedRamMb = 0)
	{
		// Slugs match ignoring case; a catalog hit is returned as is, ignoring displayName and
		// recommendedRamMb.
		var known = Known.FirstOrDefault(p => string.Equals(p.GmlName, gmlName, StringComparison.OrdinalIgnoreCase));
		if (known is not null) return known;

		// A blank or whitespace server name falls back to the slug.
		var title = string.IsNullOrWhiteSpace(displayName) ? gmlName : displayName.Trim();
		return new HfProfileInfo(gmlName, title, string.Empty, recommendedRamMb, false);
	}

	/// <summary>
	/// Отдаёт списки в одном порядке: сначала известные по каталогу, потом прочие.
	/// </summary>
	public static IReadOnlyList<T> Order<T>(IEnumerable<T> profiles, Func<T, string> gmlName)
	{
		// The input index breaks ties, so unknown profiles, which all rank int.MaxValue, keep
		// their order: [X, CaldaRio-Shaders, CaldaRio] becomes [CaldaRio, CaldaRio-Shaders, X].
		return profiles
			.Select((p, i) => (p, i))
			.OrderBy(x => IndexOf(gmlName(x.p)))
			.ThenBy(x => x.i)
			.Select(x => x.p)
			.ToList();
	}

	static int IndexOf(string gmlName)
	{
		for (int i = 0; i < Known.Count; i++)
			if (string.Equals(Known[i].GmlName, gmlName, StringComparison.OrdinalIgnoreCase)) return i;
		return int.MaxValue;
	}

	/// <summary>
	/// Объём памяти в ГБ с запятой.
	/// </summary>
	public static string RamLabel(int mb)
	{
		// Zero or negative gives an empty label, which covers unknown profiles created with the
		// default of 0.
		if (mb <= 0) return string.Empty;
		// Rounded to one decimal: 6144 → "6 ГБ", 1536 → "1,5 ГБ" (ru-RU uses a comma), 3000 → "2,9
		// ГБ".
		double gb = Math.Round(mb / 1024.0, 1);
		return gb.ToString(gb % 1 == 0 ? "0" : "0.0", CultureInfo.GetCultureInfo("ru-RU")) + " ГБ";
	}
}
