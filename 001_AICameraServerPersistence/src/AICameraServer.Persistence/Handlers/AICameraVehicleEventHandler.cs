/*
 * Specializes DbHandler for AICameraVehicleEventModel records, passing the connection factory to
 * the base constructor and adding nothing more.
 */
using AICameraServer.Persistence.Contracts;
using AICameraServer.Persistence.Handlers;
using AICameraServer.Persistence.Models;

namespace AICameraServer.Persistence.Handlers
{
    public class AICameraVehicleEventHandler : DbHandler<AICameraVehicleEventModel>
    {
        public AICameraVehicleEventHandler(IConnectionFactory factory)
            : base(factory)
        {
        }
    }
}
