/*
 * Rasterizes a gear into a square grid holding one tone per pixel. Each pixel centre is tested
 * against nested regions from the inside out: the square shaft, the round hub, then the body disc
 * with optional round windows and an outer rim marked Tip. Beyond the body come tapering teeth
 * that reach out to the addendum radius. Pixels matching none of these stay None. The grid side
 * uses the same formula as HfCogs.SizeOf.
 */
namespace Gml.Launcher.Core.CaldaRio;

/// <summary>
/// Параметры шестерёнки (в пикселях).
/// </summary>
/// <param name="Teeth">Число зубьев.</param>
/// <param name="Pitch">Радиус средней линии.</param>
/// <param name="Addendum">Высота зуба.</param>
/// <param name="Hub">Радиус ступицы. Если не задан — выводится из радиуса.</param>
/// <param name="Shaft">Сторона квадрата вала.</param>
/// <param name="Windows">Сквозные окна между зубьями.</param>
public sealed record PixelGearOptions(
	int Teeth,
	double Pitch,
	double Addendum = 2.0,
	double? Hub = null,
	double Shaft = 4.0,
	int Windows = 0);

/// <summary>
/// Растр зубчатого колеса.
/// </summary>
public static class PixelGear
{
	private const double Tau = Math.PI * 2;

	/// <summary>
	/// Строит пиксельное поле. Внутренняя часть колеса — <see cref="GearTone.Body"/>,
	/// ободок и зубья — <see cref="GearTone.Tip"/>.
	/// </summary>
	public static GearTone[,] Raster(PixelGearOptions o)
	{
		double addendum = o.Addendum;
		double addendumRadius = o.Pitch + addendum;
		double dedendumRadius = o.Pitch - addendum;
		// Default hub radius: pitch 10 gives 3.5, which rounds away from zero to 4; pitch 4 gives
		// 1.4 → 1, which the floor of 2 lifts.
		double hubRadius = o.Hub ?? Math.Max(2, Math.Round(o.Pitch * 0.35, MidpointRounding.AwayFromZero));
		double shaft = o.Shaft;

		// One spare pixel on each side of the tip circle; pitch 15 and addendum 2 give 2*17+2 =
		// 36, centre 18.
		int size = (int)(2 * Math.Ceiling(addendumRadius) + 2);
		double center = size / 2.0;
		double toothAngle = Tau / o.Teeth;
		var pixels = new GearTone[size, size];

		for (int row = 0; row < size; row++)
			for (int column = 0; column < size; column++)
			{
				// Pixels are sampled at their centres, hence the +0.5.
				double dx = column + 0.5 - center;
				double dy = row + 0.5 - center;
				double radius = Hypot(dx, dy);
				// Angle runs clockwise from straight up, since screen y grows downward, normalized
				// to [0, Tau); a pixel to the right of centre gets π/2.
				double angle = (Math.Atan2(dx, -dy) + Tau) % Tau;
				var tone = GearTone.None;
				// The shaft square is tested first, so it wins over the hub even where its corners
				// reach past the hub radius.
				if (Math.Abs(dx) < shaft / 2 && Math.Abs(dy) < shaft / 2)
				{
					tone = GearTone.Shaft;
				}
				else if (radius < hubRadius)
				{
					tone = GearTone.Hub;
				}
				else if (radius <= dedendumRadius)
				{
					tone = GearTone.Body;
					if (o.Windows > 0)
					{
						double span = Tau / o.Windows;
						// Centre angle of the window sector containing this pixel; window centres
						// sit half a sector off the teeth.
						double windowAngle = (Math.Floor(angle / span) + 0.5) * span;
						double windowRadius = (hubRadius + dedendumRadius) / 2;
						// Window radius is capped by half the ring width minus a 1.5 px margin and
						// by 30% of the sector arc; the big splash gear gets min(4-1.5, ≈2.83) =
						// 2.5.
						double opening = Math.Min((dedendumRadius - hubRadius) / 2 - 1.5, span * windowRadius * 0.3);
						if (Hypot(dx - windowRadius * Math.Sin(windowAngle), dy + windowRadius * Math.Cos(windowAngle)) < opening)
							tone = GearTone.None;
					}
					// A rim about 1.25 px wide inside the root circle is drawn as Tip, except
					// where a window cut it out.
					if (tone != GearTone.None && radius > dedendumRadius - 1.25)
						tone = GearTone.Tip;
				}
				else if (radius <= addendumRadius)
				{
					double t = (radius - dedendumRadius) / (addendumRadius - dedendumRadius);
					// Tooth half-width as a fraction of the tooth period shrinks from 0.27 at the
					// root (t = 0) to 0.17 at the tip (t = 1), so teeth taper.
					double wedge = (0.27 - 0.1 * t) * toothAngle;
					// Angular distance to the nearest tooth centre; teeth are centred at multiples
					// of toothAngle, so one tooth points straight up.
					if (Math.Abs(((angle + toothAngle / 2) % toothAngle) - toothAngle / 2) <= wedge)
						tone = GearTone.Tip;
				}
				pixels[row, column] = tone;
			}

		return pixels;
	}

	private static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);
}
