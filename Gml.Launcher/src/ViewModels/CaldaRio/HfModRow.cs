/*
 * Pairs each mod of a build with a display title and description taken from a details dictionary
 * keyed by file name. HasDescription and Tip then drive the description column and the tooltip.
 */
using Gml.Dto.Mods;
using Gml.Launcher.ViewModels.Pages;
using System.Collections.Generic;
using System.Linq;

namespace Gml.Launcher.ViewModels.CaldaRio
{
    /// <summary>
    /// Строка мода в панели модов CaldaRio: понятное имя и описание берутся из
    /// <see cref="ModsDetailsInfoDto"/> по имени файла мода (.jar); без сведений строка остаётся
    /// с именем как есть и без описания.
    /// </summary>
    public sealed record HfModRow(ExternalModReadDto Mod, string Title, string Description)
    {
        /// <summary>Строки по выбранной сборке: к каждому моду — его понятное имя и описание.</summary>
        public static IReadOnlyList<HfModRow> Build(IEnumerable<ExternalModReadDto> mods, IReadOnlyDictionary<string, ModsDetailsInfoDto> details)
        {
            return mods.Select(m =>
            {
                // The lookup key is the mod name plus .jar, so a mod named foo matches the entry
                // foo.jar; on a miss the row keeps the raw name and gets no description.
                if (!details.TryGetValue(m.Name + ".jar", out var info))
                {
                    return new HfModRow(m, m.Name, string.Empty);
                }

                // A blank title falls back to the mod name. A null description becomes empty,
                // which makes HasDescription false and Tip null.
                return new HfModRow(m, string.IsNullOrWhiteSpace(info.Title) ? m.Name : info.Title.Trim(), info.Description?.Trim() ?? string.Empty);
            })
                .ToList();
        }

        /// <summary>Описание видимо только если оно есть — у мода без описания колонка пустая.</summary>
        public bool HasDescription => Description.Length > 0;

        /// <summary>
        /// Подсказка всплывающим окном — описание целиком;
        /// <see langword="null"/> при пустом описании — пустое окно открывать незачем.
        /// </summary>
        public string? Tip => HasDescription
            ? Description
            : null;
    }
}
