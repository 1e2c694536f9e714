/*
 * Adds PublicationController to MVC's controller list without looking at the given application
 * parts, so MVC finds it no matter which assemblies are registered as parts.
 */
using System.Collections.Generic;
using System.Reflection;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using FendaVia.Em2s.ServiceModel.Publication.AspNetCore;

namespace Lordetro.Em2s.Application.DataPublication.Publication
{
    internal class PublicationControllerFeatureProvider : IApplicationFeatureProvider<ControllerFeature>
    {
        public void PopulateFeature(IEnumerable<ApplicationPart> parts, ControllerFeature feature)
        {
            feature.Controllers.Add(typeof(PublicationController).GetTypeInfo());
        }
    }
}
