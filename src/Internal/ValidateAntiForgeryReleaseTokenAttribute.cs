/*
 * Declares an anti-forgery check attribute with a different name but the same behavior as its
 * base.
 */
using System;
using System.Net.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Primitives;

namespace EPiServer.Internal;

// Usable once per class or method, and inherited by derived controllers.
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
#pragma warning disable ASPDEPR006 // ValidateAntiForgeryToken implements authorization filter to verify request token
class ValidateAntiForgeryReleaseTokenAttribute : ValidateAntiForgeryTokenAttribute;
#pragma warning restore ASPDEPR006
