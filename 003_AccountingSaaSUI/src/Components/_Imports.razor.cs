/*
 * Brings shared namespaces into scope for the components; the class itself declares only an empty
 * Execute method.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using static Microsoft.AspNetCore.Components.Web.RenderMode;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using AccountingSaaS.UI;
using AccountingSaaS.UI.Components;
using AccountingSaaS.UI.Components.Shared;
using AccountingSaaS.UI.Services;

namespace AccountingSaaS.UI.Components;

public class _Imports
{
    /// <summary>
    /// Has no body, so calling it does nothing.
    /// </summary>
    protected void Execute()
    {
    }
}
