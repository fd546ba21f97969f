/*
 * Lists the ways a license can be bound to its target.
 */
namespace ELNERIA.Licensing.Model
{
    public enum BindingType
    {
        None,
        Tenant,
        Domain,
        Machine
    }
}
