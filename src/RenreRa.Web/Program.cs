/*
 * Configures the web host: a MariaDB-backed FinanceDbContext, cookie sign-in, one authorization
 * policy per permission code, and scoped registrations of every application service. Before
 * serving, it applies pending migrations and seeds data. It then builds the request pipeline,
 * where authentication runs before the current-user, company and working-date middlewares, and
 * authorization runs last.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using RenreRa.Application.Interfaces;
using RenreRa.Infrastructure.Persistence;
using RenreRa.Infrastructure.Security;
using RenreRa.Infrastructure.Services;
using RenreRa.Web.Authorization;
using RenreRa.Web.Middleware;
using RenreRa.Web.Services;

var builder = WebApplication.CreateBuilder(args);

// A missing connection string stops startup here, before any service is registered.
var connectionString = builder.Configuration.GetConnectionString("DefaultConnection")
    ?? throw new InvalidOperationException("ConnectionStrings:DefaultConnection is not configured.");
// PendingModelChangesWarning is ignored, so a model that differs from the latest migration does
// not raise that warning when Migrate runs below.
builder.Services.AddDbContext<FinanceDbContext>(options => options
    .UseMySql(connectionString, new MariaDbServerVersion(new Version(10, 11, 0)))
    .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning)));

builder.Services.AddControllersWithViews();
builder.Services.AddDistributedMemoryCache();
// Session state is kept in the in-process distributed memory cache, so it is lost on restart and
// not shared between instances.
builder.Services.AddSession();
builder.Services.AddAuthentication("Cookies").AddCookie("Cookies", options =>
{
    options.LoginPath = "/Account/Login";
    options.LogoutPath = "/Account/Logout";
    // An authenticated user who lacks a permission gets a plain 403 instead of a redirect.
    options.Events.OnRedirectToAccessDenied = context =>
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        return Task.CompletedTask;
    };
});
builder.Services.AddAuthorization(options =>
{
    // Each code becomes a policy named "permission:" plus the code. Naming a policy outside this
    // list in an Authorize attribute fails at request time because the policy is not found.
    foreach (var code in new[] { "company.manage", "voucher.create", "report.view", "receipt.create", "payment.create",
                 "backup.manage", "license.manage", "migration.manage", "role.manage", "user.manage" })
    {
        options.AddPolicy("permission:" + code, p => p.Requirements.Add(new PermissionRequirement(code)));
    }
    // Endpoints without their own authorization metadata require a signed-in user, so anything
    // meant for anonymous visitors needs AllowAnonymous.
    options.FallbackPolicy = new AuthorizationPolicyBuilder().RequireAuthenticatedUser().Build();
});
builder.Services.AddScoped<IAuthorizationHandler, PermissionAuthorizationHandler>();

builder.Services.AddScoped<CompanyContext>();
builder.Services.AddScoped<WorkingDateContext>();
builder.Services.AddScoped<CurrentUser>();
// The interface resolves to the same scoped CurrentUser instance, so both give one object per
// request.
builder.Services.AddScoped<ICurrentUser>(sp => sp.GetRequiredService<CurrentUser>());
builder.Services.AddScoped<ICurrentUserResolver, CurrentUserResolver>();
builder.Services.AddScoped<IPasswordHasher, PasswordHasher>();
// This lambda runs when a client is created, not at startup, so a missing or malformed
// License:ServerUrl surfaces on the first resolution of ILicenseServerClient.
builder.Services.AddHttpClient<ILicenseServerClient, LicenseServerClient>(client =>
    client.BaseAddress = new Uri(builder.Configuration["License:ServerUrl"]
        ?? throw new InvalidOperationException("License:ServerUrl is not configured.")));

builder.Services.AddScoped<IAuditService, AuditService>();
builder.Services.AddScoped<IAuthenticationService, AuthenticationService>();
builder.Services.AddScoped<IRoleManagementService, RoleManagementService>();
builder.Services.AddScoped<IUserPresenter, UserPresenter>();
builder.Services.AddScoped<IUserManagementService, UserManagementService>();
builder.Services.AddScoped<ICompanySetupService, CompanySetupService>();
builder.Services.AddScoped<IMasterDataService, MasterDataService>();
builder.Services.AddScoped<IVoucherService, VoucherService>();
builder.Services.AddScoped<IJournalService, JournalService>();
builder.Services.AddScoped<IStockService, StockService>();
builder.Services.AddScoped<IValuationService, ValuationService>();
builder.Services.AddScoped<IStatutoryService, StatutoryService>();
builder.Services.AddScoped<ISalesInvoiceService, SalesInvoiceService>();
builder.Services.AddScoped<IPurchaseInvoiceService, PurchaseInvoiceService>();
builder.Services.AddScoped<ISalesReturnService, SalesReturnService>();
builder.Services.AddScoped<IPurchaseReturnService, PurchaseReturnService>();
builder.Services.AddScoped<IStockAdjustmentService, StockAdjustmentService>();
builder.Services.AddScoped<IStockTransferService, StockTransferService>();
builder.Services.AddScoped<IReceiptService, ReceiptService>();
builder.Services.AddScoped<IPaymentService, PaymentService>();
builder.Services.AddScoped<IChequePrintService, ChequePrintService>();
builder.Services.AddScoped<IBankReconciliationService, BankReconciliationService>();
builder.Services.AddScoped<IFixedAssetService, FixedAssetService>();
builder.Services.AddScoped<IBudgetService, BudgetService>();
builder.Services.AddScoped<IAccountingReportService, AccountingReportService>();
builder.Services.AddScoped<IOutstandingService, OutstandingService>();
builder.Services.AddScoped<IReportingService, ReportingService>();
builder.Services.AddScoped<IAnalyticsService, AnalyticsService>();
builder.Services.AddScoped<IGstRegisterService, GstRegisterService>();
builder.Services.AddScoped<IGstFilingService, GstFilingService>();
builder.Services.AddScoped<IExcelExportService, ExcelExportService>();
builder.Services.AddScoped<IYearEndService, YearEndService>();
builder.Services.AddScoped<IBackupService, BackupService>();
// The hosted service runs for the whole life of the process, alongside requests.
builder.Services.AddHostedService<ScheduledBackupService>();
builder.Services.AddScoped<ILicenseService, LicenseService>();
builder.Services.AddScoped<IMigrationService, MigrationService>();
builder.Services.AddScoped<IMigrationCertificationService, MigrationCertificationService>();

var app = builder.Build();

// A scope is created because the scoped DbContext and hasher cannot be resolved from the root
// provider outside a request. A failure to migrate or seed stops the application before it serves
// anything.
using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<FinanceDbContext>();
    db.Database.Migrate();
    await DataSeeder.SeedAsync(db, scope.ServiceProvider.GetRequiredService<IPasswordHasher>());
}

// Outside Development, unhandled exceptions render /Home/Error; in Development the default
// exception page is kept.
if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Home/Error");
}

app.UseStatusCodePages();
app.UseStaticFiles();
app.UseRouting();
app.UseSession();
app.UseAuthentication();
// These middlewares come after UseAuthentication, so they see the signed-in principal, and before
// UseAuthorization, so they run even for requests later refused.
app.UseMiddleware<CurrentUserMiddleware>();
app.UseMiddleware<CompanyContextMiddleware>();
app.UseMiddleware<WorkingDateMiddleware>();
app.UseAuthorization();
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");

app.Run();

public partial class Program;
