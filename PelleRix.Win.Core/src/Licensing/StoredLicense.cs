/*
 * Interfaces for a named secret store and a license server. A read reports a stored value, a
 * missing one or a failed read, and HasValue checks only that status.
 */
namespace PelleRix.Win.Core.Licensing;

public enum StoreReadStatus { Value, Missing, Failed }
public readonly record struct StoreRead(StoreReadStatus Status, string? Value)
{
    public bool HasValue => Status == StoreReadStatus.Value;
}

public interface ISecretStore
{
    StoreRead Read(string name);
    bool Write(string name, string value);
    void Delete(string name);
}

public interface ILicenseServer
{
    Task<System.Text.Json.JsonElement?> PostAsync(string path, object body, CancellationToken cancel);
}
