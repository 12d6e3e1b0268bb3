/*
 * Declares the lookup data a storage exposes: id-to-name dictionaries for contact statuses, users,
 * billing, payment and delivery settings, and lists of resources, products, HitCall resources and
 * fields.
 */
using System.Collections.Generic;
namespace ZENTATRO.HitCall.Data.Interfaces
{
    public interface IVektoriStorage
    {
        Dictionary<int, string> ContactStatuses { get; set; }
        Dictionary<int, string> ContactUsers { get; set; }
        Dictionary<int, string> BillingMethods { get; set; }
        Dictionary<int, string> PaymentTerms { get; set; }
        Dictionary<int, string> DeliveryMethods { get; set; }
        Dictionary<int, string> DeliveryTerms { get; set; }
        List<Resource> Resources { get; set; }
        List<VektoriProduct> Products { get; set; }
        List<Resource> HitCallResources { get; set; }
        List<Field> VektoriFields { get; set; }
    }
}
