using Microsoft.AspNetCore.Components;

namespace AccountingSaaS.UI.Components.Shared;

/// <summary>
/// Rendered by Routes for anonymous users on a protected page; sends them to the login page and
/// renders nothing itself.
/// </summary>
public class RedirectToLogin : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    protected override void OnInitialized()
    {
        Navigation.NavigateTo("/login");
    }
}
