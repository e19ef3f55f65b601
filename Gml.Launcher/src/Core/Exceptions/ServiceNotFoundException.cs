namespace Gml.Launcher.Core.Exceptions;

/// <summary>A service the page needs is registered in neither its arguments nor the locator.</summary>
public class ServiceNotFoundException(Type serviceType)
    : Exception($"Service {serviceType.FullName} is not registered");
