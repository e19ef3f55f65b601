/*
 * Describes the three gears of the loading splash. Each gear has raster options, a centre offset
 * from the large gear, a start phase, a rotation period, a direction and five colour strings.
 * Helpers give the pixel box that encloses all the gears and a gear's rotation angle at a given
 * time. Loader is built once and reused.
 */
namespace Gml.Launcher.Core.CaldaRio;

/// <summary>
/// Шестерня заставки: параметры растра, положение, вращение и цвета.
/// </summary>
/// <param name="Phase">Начальный угол поворота.</param>
/// <param name="TurnSeconds">Секунд на полный оборот.</param>
public sealed record HfCog(
	PixelGearOptions Options,
	double X,
	double Y,
	double Phase,
	double TurnSeconds,
	bool Reverse,
	string Tip,
	string Body,
	string Hub,
	string Shaft,
	string Side);

/// <summary>
/// Набор шестерён заставки загрузки.
/// </summary>
public static class HfCogs
{
	const double BigPitch = 15.0;

	static IReadOnlyList<HfCog> Build()
	{
		// Offsets equal the sum of pitch radii, 15+10 = 25 and 15+7.5 = 22.5, so each small gear's
		// pitch circle touches the big one.
		var eightTooth = At(60, 25);
		var sixTooth = At(210, 22.5);
		// Periods 6, 4 and 3 s match 12, 8 and 6 teeth, so every gear passes 2 teeth per second
		// and the meshing holds; the followers turn in reverse.
		return new HfCog[]
		{
			new(new(12, BigPitch, Hub: 5, Windows: 6), 0, 0, 0, 6, false,
				"#B39BFF", "#9959F4", "#6A3FD1", "#E9E1F7", "#2E1B5E"),
			new(new(8, 10, Hub: 4), eightTooth.X, eightTooth.Y, 37.5, 4, true,
				"#FFC48A", "#FF9D45", "#D9701F", "#FFF1DF", "#7A3A0C"),
			new(new(6, 7.5, Hub: 3), sixTooth.X, sixTooth.Y, 0, 3, true,
				"#FFD27A", "#F0A33A", "#B8792A", "#FFF4D6", "#5C4418"),
		};
	}

	static (double X, double Y) At(double degrees, double distance)
	{
		double radians = degrees * Math.PI / 180.0;
		// Same up-is-zero, clockwise convention as PixelGear, with negative y pointing up.
		return (distance * Math.Sin(radians), -distance * Math.Cos(radians));
	}

	/// <summary>
	/// Сторона растра шестерни в пикселях.
	/// </summary>
	public static int SizeOf(PixelGearOptions o) => (int)(2 * Math.Ceiling(o.Pitch + o.Addendum) + 2);

	/// <summary>
	/// Границы (px, размер) вокруг всех шестерён.
	/// </summary>
	public static (int X, int Y, int Width, int Height) Bounds(IEnumerable<HfCog> cogs)
	{
		var list = cogs.ToList();
		// Each gear spans its centre ± half its raster side; the box adds 2 px padding on the left
		// and top and 4 px on the right and bottom. An empty list throws in Min.
		int left = (int)Math.Floor(list.Min(c => c.X - SizeOf(c.Options) / 2.0)) - 2;
		int top = (int)Math.Floor(list.Min(c => c.Y - SizeOf(c.Options) / 2.0)) - 2;
		int right = (int)Math.Ceiling(list.Max(c => c.X + SizeOf(c.Options) / 2.0)) + 2 + 2;
		int bottom = (int)Math.Ceiling(list.Max(c => c.Y + SizeOf(c.Options) / 2.0)) + 2 + 2;
		return (left, top, right - left, bottom - top);
	}

	/// <summary>
	/// Угол шестерни в момент <paramref name="seconds"/>.
	/// </summary>
	public static double Angle(HfCog cog, double seconds)
	{
		double sign = cog.Reverse ? -1 : 1;
		// Result is in degrees and is not wrapped; the 8-tooth gear at 1 s gives 37.5 − 90 =
		// −52.5.
		return cog.Phase + sign * 360 * seconds / cog.TurnSeconds;
	}

	/// <summary>
	/// Шестерни заставки: ведущая на 12 зубцов, ведомые на 8 и 6 зубцов.
	/// </summary>
	public static IReadOnlyList<HfCog> Loader { get; } = Build();
}
