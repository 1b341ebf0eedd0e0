/*
 * Specializes DbHandler for AICameraFFEventModel records, passing the connection factory to the
 * base constructor and adding nothing else.
 */
using AICameraServer.Persistence.Contracts;
using AICameraServer.Persistence.Handlers;
using AICameraServer.Persistence.Models;

namespace AICameraServer.Persistence.Handlers
{
    public class AICameraFFEventHandler : DbHandler<AICameraFFEventModel>
    {
        public AICameraFFEventHandler(IConnectionFactory factory)
            : base(factory)
        {
        }
    }
}
