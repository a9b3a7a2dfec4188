using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///FileType<para/>
    ///Types of file
    ///</summary>
    [ComVisible(true), Guid("13CC138C-B5C5-4513-8620-3898C1603088")]
    public enum FileType
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///RESOURCE_FILE
    	///</summary>
    	ResourceFile = 1,
    	///<summary>
    	///OFFLINE_RKI_KEY_FILE
    	///</summary>
    	OfflineRkiKeyFile = 2,
    	///<summary>
    	///INSTALLATION_PACKAGE_FILE
    	///</summary>
    	InstallationPackageFile = 3,
    	///<summary>
    	///LICENSE_FILE
    	///</summary>
    	licenseFile = 4,
    	///<summary>
    	///SIGNED_HOST_ROOT_CA_FILE
    	///</summary>
    	SignedHostRootCaCertfile = 5
    }
}
