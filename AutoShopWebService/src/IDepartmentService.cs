/*
 * Declares a WCF contract with one operation returning a list of Department objects.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace AutoShopWebService
{
    [ServiceContract()]
    public interface IDepartmentService
    {
        [OperationContract()]
        List<Department> GetDepartmentsOrderByName();
    }
}
