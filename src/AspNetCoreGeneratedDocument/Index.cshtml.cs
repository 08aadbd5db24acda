/*
 * Renders the user synchronization admin page inside the shared CMS layout as three sections: a
 * title, a header with styles, and main content. The main content is a single root element whose
 * data attribute carries the API base URL from the view model, followed by the script bundle that
 * builds the screen in the browser. The controller picks this page by the identifier path below
 * and supplies the model; the page only writes values.
 */
#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.UI_Views_UserSynchronization_Index), @"mvc.1.0.view", @"/UI/Views/UserSynchronization/Index.cshtml")]

namespace AspNetCoreGeneratedDocument
{
    using EPiServer.Framework.Localization;
    using EPiServer.Framework.Web.Resources;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "C:\Repos\dalnonix-dxpl-idsync\Main\EPiServer.GarriVel\UI\Views\UserSynchronization\Index.cshtml"
using System;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// This identifier is the path the controller passes to View, which is how a request for the
    /// admin tool reaches this page.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/UI/Views/UserSynchronization/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class UI_Views_UserSynchronization_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<EPiServer.GarriVel.UI.Models.UserSyncViewModel>
    {
        #nullable restore
        /// <summary>
        /// The injected helpers are set by the Razor runtime before rendering; the default!
        /// initializers only silence nullability warnings until then.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<EPiServer.GarriVel.UI.Models.UserSyncViewModel> Html { get; private set; } = default!;
        #nullable disable
        /// <summary>
        /// Output is written in source order, but the sections defined here are placed wherever the
        /// layout renders them.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            
#nullable restore
#line 2 "C:\Repos\dalnonix-dxpl-idsync\Main\EPiServer.GarriVel\UI\Views\UserSynchronization\Index.cshtml"
  
    // Everything outside the sections is wrapped by this layout, which decides where title, header
    // and mainContent appear.
    Layout = "/CmsUIViews/Views/Shared/CommonLayout.cshtml";

#line default
#line hidden
#nullable disable
            WriteLiteral("\n");
            WriteLiteral("\n");
            DefineSection("title", async() => {
                WriteLiteral("\n    <title>Dalnonix CMS - ");
                
#nullable restore
#line 8 "C:\Repos\dalnonix-dxpl-idsync\Main\EPiServer.GarriVel\UI\Views\UserSynchronization\Index.cshtml"
                       // The heading comes from localization with the same key the menu entry
                       // uses, so both show the same wording.
                       Write(LocalizationService.Current.GetString("/dalnonix/identity/usersync/heading"));

#line default
#line hidden
#nullable disable
                WriteLiteral("</title>\n");
            }
            );
            WriteLiteral("\n");
            DefineSection("header", async() => {
                WriteLiteral("\n    ");
                
#nullable restore
#line 11 "C:\Repos\dalnonix-dxpl-idsync\Main\EPiServer.GarriVel\UI\Views\UserSynchronization\Index.cshtml"
// Emits the stylesheet links registered for the user-sync client resource.
Write(ClientResources.RenderResources("user-sync", ClientResourceType.Style));

#line default
#line hidden
#nullable disable
                WriteLiteral("\n\n    <style>\n        body {\n            margin: 0;\n        }\n    </style>\n");
            }
            );
            WriteLiteral("\n");
            DefineSection("mainContent", async() => {
                WriteLiteral("\n");
                WriteLiteral("    <div id=\"root\" data-epi-api-base-url=\"");
                
#nullable restore
#line 26 "C:\Repos\dalnonix-dxpl-idsync\Main\EPiServer.GarriVel\UI\Views\UserSynchronization\Index.cshtml"
                                     // Write HTML-encodes the URL, so it stays a valid attribute
                                     // value.
                                     Write(Model.ApiBaseUrl);

#line default
#line hidden
#nullable disable
                WriteLiteral("\"></div>\n\n");
                WriteLiteral("    ");
                
#nullable restore
#line 28 "C:\Repos\dalnonix-dxpl-idsync\Main\EPiServer.GarriVel\UI\Views\UserSynchronization\Index.cshtml"
// The script follows the root element, so the element and its URL are already in the page when a
// non-deferred script runs.
Write(ClientResources.RenderResources("user-sync", ClientResourceType.Script));

#line default
#line hidden
#nullable disable
                WriteLiteral("\n");
            }
            );
        }
    }
}
#pragma warning restore 1591
