/*
 * Static Swisscom AIS settings, the base settings under the name SwisscomAisStatic.
 */
namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.SwisscomAis.Static
{
    public class Configuration : ConfigurationBase
    {
        public Configuration() : base("SwisscomAisStatic") {}
    }
}
