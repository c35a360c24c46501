namespace SolbeVex.MediaProxy.Config.Provisioning
{
    /// <summary>
    /// A named part of the provisioned configuration that reports its own errors; the config
    /// manager skips the items whose collector has errors.
    /// </summary>
    public interface IValidationItem
    {
        string Name { get; }

        void Validate(ErrorCollector errors);
    }
}
