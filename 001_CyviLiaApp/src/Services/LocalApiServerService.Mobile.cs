using CyviLia.App.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CyviLia.App.Services;

public sealed partial class LocalApiServerService : ILocalApiServerService
{
    private sealed partial record MobileProductCreateRequest(
        string Name,
        int ScreenMenuCategoryId,
        IReadOnlyList<MobilePortionRequest> Portions,
        string? Barcode,
        string? Tag);

    private void MapMobileEndpoints(WebApplication app)
    {
    }
}
