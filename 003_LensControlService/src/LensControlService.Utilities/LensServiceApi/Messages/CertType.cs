/*
 * Certificate kinds; WifiServerCa has no explicit value and so takes 4.
 */
namespace LensControlService.LensServiceApi.Messages;

public enum CertType
{
    ProvisionClient = 0,
    WifiCaCert = 1,
    WifiClientCert = 2,
    ProvisionServerCa = 3,
    WifiServerCa
}
