/*
 * Finds controllers as MVC does and also counts the internal controller T.
 */
using System.Reflection;
using Microsoft.AspNetCore.Mvc.Controllers;

namespace EPiServer.GarriVel.Internal;

internal class InternalControllerFeatureProvider<T> : ControllerFeatureProvider
{
    protected override bool IsController(TypeInfo typeInfo)
        => typeInfo.AsType() == typeof(T) || base.IsController(typeInfo);
}
