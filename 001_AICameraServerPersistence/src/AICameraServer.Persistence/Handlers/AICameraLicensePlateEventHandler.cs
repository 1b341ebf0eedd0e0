/*
 * Specializes DbHandler for AICameraLicensePlateEventModel records, passing the connection factory
 * to the base constructor and adding nothing more.
 */
using AICameraServer.Persistence.Contracts;
using AICameraServer.Persistence.Handlers;
using AICameraServer.Persistence.Models;

namespace AICameraServer.Persistence.Handlers
{
    public class AICameraLicensePlateEventHandler : DbHandler<AICameraLicensePlateEventModel>
    {
        public AICameraLicensePlateEventHandler(IConnectionFactory factory)
            : base(factory)
        {
        }
    }
}
