/*
 * Plain property bags holding a port number and a dlls string, with no logic.
 */
namespace MiriVo.Pki
{
    public class PortConfig
    {
        public int port { get; set; }
    }

    public class TokenProviderConfig
    {
        public string dlls { get; set; }
    }
}
