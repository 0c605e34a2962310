// Stands in for the Common Data Framework's document status (CommonDataFramework.Modules.EDocumentStatus).
namespace CommonDataFramework.Modules
{
    public enum EDocumentStatus
    {
        None,
        Valid,
        Expired,
        Revoked
    }
}
