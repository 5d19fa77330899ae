/*
 * Exposes a JSON POST endpoint that returns the active departments after a session check.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;

namespace AutoShopWebService
{
    public class DepartmentService : IDepartmentService
    {
        [WebInvoke(Method = "POST",
               ResponseFormat = WebMessageFormat.Json,
               BodyStyle = WebMessageBodyStyle.WrappedRequest,
               UriTemplate = @"activedepartments")]
        public List<Department> GetDepartmentsOrderByName()
        {
            // Runs before the query, so session checking happens before any department is loaded.
            Session.Validate();
            return Department.GetActiveDepartments();
        }
    }
}
