/*
 * Declares a WCF contract for vehicle and customer data. It searches vehicles by VIN, plate, name,
 * phone or fleet and customers by name. It also offers year, make and model lists where each call
 * takes the earlier choices, city-state lookup by zip, a VIN-decode check returning an int, and
 * vehicle upload.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace AutoShopWebService
{
    [ServiceKnownType(typeof(Vehicle))]
    [ServiceKnownType(typeof(Customer))]
    [ServiceKnownType(typeof(FileHandler))]
    [ServiceContract()]    
    public interface IVehicleService
    {
        [OperationContract()]
        List<Vehicle> GetVehicles(string vin, string licPlate, string name, string phone, string fleet);

        [OperationContract()]
        List<Customer> GetCustomers(string name);

        [OperationContract()]
        List<string> GetVehicleYears();

        [OperationContract()]
        List<string> GetVehicleMakes(string year);

        [OperationContract()]
        List<string> GetVehicleModels(string year, string make);

        [OperationContract()]
        int AllowVinDecode();

        [OperationContract()]
        List<string> GetCitiesState(string zip);

        [OperationContract()]
        string UploadVehicle(Vehicle vehicle);
    }
}
