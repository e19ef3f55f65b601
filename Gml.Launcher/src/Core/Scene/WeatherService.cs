/*
 * Keeps the scene weather in step with the weather of a chosen city. Update is called repeatedly
 * with current settings: it clears the result when city mode or consent is off, and starts a
 * background Fetch only when idle and past the next allowed time. Fetch asks a forecast endpoint
 * for the current weather code and maps it through FromCode into Current. It then schedules the
 * next request 15 minutes after success or 2 minutes after failure.
 */
using System.Net.Http; using System.Text.Json; using System.Globalization; using Gml.Launcher.Core;
namespace Gml.Launcher.Core.Scene;
public sealed class WeatherService:IDisposable{
 public sealed record City(string Name,double Latitude,double Longitude);
 public static readonly City[] Cities=[new("Москва",55.75,37.62),new("Новосибирск",55.03,82.92),new("Санкт-Петербург",59.94,30.31),new("Екатеринбург",56.84,60.60),new("Краснодар",45.04,38.98),new("Алматы",43.24,76.89),new("Минск",53.90,27.57),new("Берлин",52.52,13.41),new("Лондон",51.51,-0.13)];
 /// <summary>
 /// _city -1 means no city is active. _next is the earliest time a new request may start, and _busy
 /// blocks overlapping fetches.
 /// </summary>
 readonly HttpClient _client; CancellationTokenSource? _request; DateTimeOffset _next; bool _busy; int _city=-1;
 public Task Pending { get; private set; }=Task.CompletedTask; public string Status { get; private set; }="Погода задаётся вручную";
 public WeatherService(HttpMessageHandler? handler=null){_client=handler is null?new HttpClient():new HttpClient(handler);_client.Timeout=TimeSpan.FromSeconds(8);} public SceneWeather? Current {get;private set;}
 /// <summary>
 /// Changing the city cancels the old request and resets _next. While a cancelled fetch is still
 /// unwinding, _busy stays set, so the new city is fetched on a later Update. Pending exposes the
 /// running task.
 /// </summary>
 public void Update(EnvironmentSettings settings){if(settings.WeatherMode!=WeatherMode.City||!settings.WeatherConsent){_request?.Cancel();Current=null;_city=-1;Status=settings.WeatherMode==WeatherMode.City?"Разрешите запрос погоды для выбранного города":settings.WeatherMode==WeatherMode.Demo?"Демонстрация: погода меняется раз в две минуты":"Погода задаётся вручную";return;} if(_city!=settings.City){_request?.Cancel();Current=null;_next=default;} if(_busy||DateTimeOffset.UtcNow<_next)return;_city=settings.City;_request?.Dispose();_request=new();Pending=Fetch(_city,_request.Token);} 
 /// <summary>
 /// Invariant culture keeps decimal points in the URL, giving latitude=55.75&amp;longitude=37.62
 /// for the first city. Cancellation through the token is swallowed quietly. An HttpClient timeout
 /// is also an OperationCanceledException, but the token is not cancelled, so it falls to the
 /// failure branch.
 /// </summary>
 async Task Fetch(int city,CancellationToken cancellation){_busy=true;Status="Получаем погоду…";try{var selection=Cities[city];var url=string.Create(CultureInfo.InvariantCulture,$"{LauncherConfiguration.Current.WeatherUrl}?latitude={selection.Latitude}&longitude={selection.Longitude}&current=weather_code");using var response=await _client.GetAsync(url,cancellation);response.EnsureSuccessStatusCode();using var document=JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation));cancellation.ThrowIfCancellationRequested();var code=document.RootElement.GetProperty("current").GetProperty("weather_code").GetInt32();Current=FromCode(code);Status=$"{selection.Name} · Open-Meteo · {DateTime.Now:HH:mm}";_next=DateTimeOffset.UtcNow.AddMinutes(15);}catch(OperationCanceledException)when(cancellation.IsCancellationRequested){}catch(Exception ex)when(ex is HttpRequestException or OperationCanceledException or JsonException or InvalidOperationException or KeyNotFoundException){Status="Погода недоступна · используем ручной выбор";Current=null;_next=DateTimeOffset.UtcNow.AddMinutes(2);}finally{_busy=false;}}
 /// <summary>
 /// Unlisted codes fall back to Clouds. For example, 63 gives Rain and 65 gives HeavyRain.
 /// </summary>
 public static SceneWeather FromCode(int code)=>code switch{0=>SceneWeather.Clear,1 or 2=>SceneWeather.Clouds,3=>SceneWeather.Overcast,45 or 48=>SceneWeather.Fog,51 or 53 or 55 or 56 or 57=>SceneWeather.Rain,61 or 63 or 66 or 80 or 81=>SceneWeather.Rain,65 or 67 or 82=>SceneWeather.HeavyRain,71 or 73 or 75 or 77 or 85 or 86=>SceneWeather.Snow,95 or 96 or 99=>SceneWeather.Thunder,_=>SceneWeather.Clouds};
 /// <summary>
 /// Cancels any running fetch before releasing the token source and the client.
 /// </summary>
 public void Dispose(){_request?.Cancel();_request?.Dispose();_client.Dispose();}}
