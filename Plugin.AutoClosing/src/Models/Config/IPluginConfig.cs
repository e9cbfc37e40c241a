namespace Plugin.AutoClosing.App.Models.Config
{
    public interface IPluginConfig
    {
        /// <summary>
        /// Nullable, so null is a third state besides true and false.
        /// </summary>
        bool? IsEnabled { get; set; }
        ClosedTypes ClosedTypes { get; set; }
        Version Versions { get; set; }
        /// <summary>
        /// The PIN of the front user that closes the orders; null means Consts.DefaultUserPin.
        /// </summary>
        string UserPin { get; set; }
    }
}
