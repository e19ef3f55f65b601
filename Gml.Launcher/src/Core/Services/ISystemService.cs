/*
 * Platform queries the launcher relies on: application and game folders, maximum RAM, OS type and
 * architecture, languages, hardware identifiers, disk-full detection and an asynchronous
 * LoadSystemData step.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Gml.Launcher.Models;
using Gml.Web.Api.Domains.System;

namespace Gml.Launcher.Core.Services;

public interface ISystemService
{
    string GetApplicationFolder();
    string GetGameFolder(string additionalPath, bool needCreate);
    ulong GetMaxRam();
    OsType GetOsType();
    IEnumerable<Language> GetAvailableLanguages();
    string GetHwid();
    string GetMotherboardId();
    /// <summary>
    /// The default implementation returns null, so implementers need not override it.
    /// </summary>
    public string TryGetLegacyMotherboardId() => null;
    Task LoadSystemData();
    bool IsDiskFull(System.IO.IOException ioException);
    string GetOsArchitecture();
}
