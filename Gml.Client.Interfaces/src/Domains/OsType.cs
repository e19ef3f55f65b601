/*
 * Lists the operating systems the launcher tells apart.
 */
namespace Gml.Web.Api.Domains.System;

public enum OsType
{
    Windows,
    Linux,
    OsX
}
