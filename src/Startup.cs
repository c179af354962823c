/*
 * Wires the API onto PostgreSQL through one Entity Framework context that holds the application
 * data, the Identity users and the OpenIddict stores. OpenIddict issues tokens by the password and
 * refresh-token grants at connect/token and validates them in the same process. The "Bearer"
 * scheme the controllers request forwards to that validation. At startup Configure seeds the
 * database synchronously before it builds the request pipeline, so no request is served until
 * seeding ends, and a seeding failure stops startup.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.Abstractions;
using OpenIddict.Validation.AspNetCore;
using VELTADEX.Maintenance.API.Controllers;
using VELTADEX.Maintenance.API.Model;
using VELTADEX.Maintenance.API.Services;
using VELTADEX.Maintenance.API.Services.UnitsOfWork;
using VELTADEX.Maintenance.Documents;
using VELTADEX.Maintenance.Entities.InitData;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace VELTADEX.Maintenance.API
{
    public class Startup
    {
        /// <summary>
        /// The host supplies both; Environment decides whether plain HTTP is allowed for tokens and
        /// whether sample interventions are seeded.
        /// </summary>
        public Startup(IConfiguration configuration, IHostingEnvironment env)
        {
            Configuration = configuration;
            Environment = env;
        }

        public IConfiguration Configuration { get; }

        public IHostingEnvironment Environment { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            // The code writes local DateTime.Now values into timestamp columns.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

            services.AddDbContext<VELTADEXMaintenanceDbContext>(options =>
            {
                options.UseNpgsql(Configuration.GetConnectionString("DefaultConnection"));
                // Adds the OpenIddict entity sets to this context, which the AddCore store below
                // depends on.
                options.UseOpenIddict();
            });

            services.AddIdentity<ApplicationUser, IdentityRole>(options =>
                {
                    // The seeded password and user names (spaces, accents) must be accepted.
                    options.Password.RequireDigit = false;
                    options.Password.RequireUppercase = false;
                    // A null list turns off the user-name character check entirely.
                    options.User.AllowedUserNameCharacters = null;
                    // Identity then builds principals whose claim types match the OpenID Connect
                    // names carried in the issued tokens.
                    options.ClaimsIdentity.UserIdClaimType = Claims.Subject;
                    options.ClaimsIdentity.UserNameClaimType = Claims.Name;
                    options.ClaimsIdentity.RoleClaimType = Claims.Role;
                })
                .AddEntityFrameworkStores<VELTADEXMaintenanceDbContext>()
                .AddDefaultTokenProviders();

            services.AddOpenIddict()
                .AddCore(options => options.UseEntityFrameworkCore().UseDbContext<VELTADEXMaintenanceDbContext>())
                .AddServer(options =>
                {
                    options.SetTokenEndpointUris("connect/token");
                    // OpenIddict issues a refresh token only when the client requests the
                    // offline_access scope registered below.
                    options.AllowPasswordFlow().AllowRefreshTokenFlow();
                    options.RegisterScopes(Scopes.Email, Scopes.Profile, Scopes.Roles, Scopes.OfflineAccess);
                    // Per-client permission checks are skipped, so every registered client may use
                    // any endpoint, grant type and scope.
                    options.IgnoreEndpointPermissions().IgnoreGrantTypePermissions().IgnoreScopePermissions();
                    // Ephemeral keys are created in memory at each start, so tokens issued before
                    // a restart no longer validate afterwards.
                    options.AddEphemeralEncryptionKey().AddEphemeralSigningKey();
                    // Passthrough hands connect/token requests on to a controller action, which
                    // signs the user in.
                    var aspNetCore = options.UseAspNetCore().EnableTokenEndpointPassthrough();
                    if (Environment.IsDevelopment())
                    {
                        // Only in Development may tokens be requested over plain HTTP.
                        aspNetCore.DisableTransportSecurityRequirement();
                    }
                })
                .AddValidation(options =>
                {
                    // Validation takes its keys and options directly from the server in this
                    // process, with no discovery or introspection call.
                    options.UseLocalServer();
                    options.UseAspNetCore();
                });

            // The controllers ask for the "Bearer" scheme: it is the OpenIddict validation.
            services.AddAuthentication()
                .AddPolicyScheme("Bearer", "Bearer", options => options.ForwardDefault = OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme);
            // Endpoints under "AdminOnly" need a role claim of "Admin".
            services.AddAuthorization(options => options.AddPolicy("AdminOnly", policy => policy.RequireRole("Admin")));

            // Scoped services get one instance per request and share that request's database
            // context.
            services.AddScoped<CommonholdService>();
            services.AddScoped<InterventionExternalMaterialService>();
            services.AddScoped<InterventionExternalReportService>();
            services.AddScoped<InterventionExternalServiceService>();
            services.AddScoped<InterventionMaterialService>();
            services.AddScoped<InterventionReportService>();
            services.AddScoped<InterventionService>();
            services.AddScoped<InterventionUnlistedMaterialService>();
            services.AddScoped<MaintenancePriorityService>();
            services.AddScoped<MaterialService>();
            services.AddScoped<TechnicianService>();
            services.AddScoped<InterventionReportUnitOfWork>();
            services.AddScoped<InterventionExternalReportUnitOfWork>();
            // One factory serves the whole app; each call builds a new provider from the current
            // settings.
            services.AddSingleton<DocumentProviderFactory>();

            // Controllers are resolved from the container, and JSON goes through Newtonsoft.Json.
            services.AddControllersWithViews()
                .AddControllersAsServices()
                .AddNewtonsoftJson();
        }

        public void Configure(IApplicationBuilder app)
        {
            // Runs before any middleware, so the database is migrated and seeded before the first
            // request.
            Seed(app.ApplicationServices);

            app.UseRouting();
            // Authentication and authorization sit between routing and endpoints so the policies
            // see the endpoint routing has selected.
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }

        /// <summary>
        /// Migrates and seeds roles and the admin, then statuses, priorities and the OpenID
        /// Connect clients where their tables are empty; in Development also the sample
        /// interventions, once the test technicians exist.
        /// </summary>
        private void Seed(IServiceProvider services)
        {
            // The scope creates the scoped context and managers for seeding and disposes them at
            // the end.
            using (var scope = services.CreateScope())
            {
                var provider = scope.ServiceProvider;
                // Runs first because the Development branch below looks up the "Admin" user; it
                // blocks because Configure is synchronous.
                DBIdentityInitilizer.Initialize(provider, Environment).GetAwaiter().GetResult();

                // Throws InvalidCastException if the host's configuration is not an
                // IConfigurationRoot.
                var config = (IConfigurationRoot)Configuration;
                var context = provider.GetRequiredService<VELTADEXMaintenanceDbContext>();
                // Each table is filled only while it is empty, so restarts add no duplicates and
                // leave a partly filled table untouched.
                if (!context.MaintenanceStatuses.Any())
                {
                    context.MaintenanceStatuses.AddRange(SeedData.GetStatuses(config));
                    context.SaveChanges();
                }

                if (!context.MaintenancePriorities.Any())
                {
                    context.MaintenancePriorities.AddRange(SeedData.GetPriorities(config));
                    context.SaveChanges();
                }

                var applications = provider.GetRequiredService<IOpenIddictApplicationManager>();
                // Clients are created only when no application exists at all.
                if (applications.CountAsync().AsTask().GetAwaiter().GetResult() == 0)
                {
                    foreach (var client in SeedData.GetOidcClients(config))
                    {
                        applications.CreateAsync(client).AsTask().GetAwaiter().GetResult();
                    }
                }

                if (Environment.IsDevelopment() && !context.Interventions.Any())
                {
                    // First throws InvalidOperationException when no user is named "Admin".
                    var owner = context.Users.First(x => x.UserName == "Admin").Id;
                    context.Interventions.AddRange(SeedData.GetInterventions(config, owner));
                    context.SaveChanges();
                }
            }
        }
    }
}
