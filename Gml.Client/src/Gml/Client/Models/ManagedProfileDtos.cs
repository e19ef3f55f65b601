/*
 * Extends the profile DTO with managed settings: the extra-mod allowance, the launch-ticket flag
 * and the file rules. It also supplies a read-only JSON converter that deserialises any
 * ProfileReadInfoDto as this richer type.
 */
using Gml.Dto.Profile;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;

namespace Gml.Client.Models;

public sealed class ManagedProfileReadInfoDto : ProfileReadInfoDto
{
	public bool AllowExtraMods { get; set; }

	public bool RequiresLaunchTicket { get; set; }

	[JsonIgnore]
	internal string? LauncherAccessToken { get; set; }

	/// <summary>
	/// Starts as an empty rules object, but JSON may still set it or its lists to null.
	/// ProfileFolderScanPolicy tolerates both cases.
	/// </summary>
	public ClientFileRules FileRules { get; set; } = new();
}

public sealed class ClientFileRules
{
	public List<string> BlackListFiles { get; set; } = [];

	public List<string> BlackListFolders { get; set; } = [];
}

public sealed class ManagedProfileConverter : JsonConverter
{
	public override bool CanConvert(Type type) => type == typeof(ProfileReadInfoDto);

	public override bool CanWrite => false;

	/// <summary>
	/// A JSON null gives null, and any other value is materialised as ManagedProfileReadInfoDto.
	/// CanConvert matches only the exact base type, so the nested ToObject call does not re-enter
	/// this converter.
	/// </summary>
	public override object? ReadJson(JsonReader reader, Type type, object? existing, JsonSerializer serializer) =>
		reader.TokenType is JsonToken.Null ? null : JObject.Load(reader).ToObject<ManagedProfileReadInfoDto>(serializer);

	public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) =>
		throw new NotSupportedException();
}
