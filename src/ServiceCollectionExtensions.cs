using Chronicle.Services;
using ClinicModel;
using ClinicService.BundleSection;
using ClinicService.DrugPriceSection;
using ClinicService.DrugSection;
using ClinicService.DrugSection.Helper;
using ClinicService.MedicineSection;
using ClinicService.OperationSection;
using ClinicService.TuningSection;
using HealthyPlusCommonHelper.BundleSection;
using HealthyPlusCommonHelper.HealthyPlusFile.Services;
using HealthyPlusCommonHelper.OperationSection;
using HealthyPlusModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ClinicService
{
    /// <summary>
    /// The library's start: puts the database and every service of ClinicService into the host's
    /// dependency injection container.
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <param name="services">The host's container.</param>
        /// <param name="configureDatabase">Chooses the database provider and connection, e.g. <c>o => o.UseSqlite(...)</c>.</param>
        public static IServiceCollection AddClinicServices(this IServiceCollection services, Action<DbContextOptionsBuilder> configureDatabase)
        {
            services.AddDbContext<HealthyPlusContext>(configureDatabase);
            services.AddAutoMapper(_ => { }, typeof(MappingProfile));
            services.AddHttpContextAccessor();
            services.AddHttpClient();
            services.AddLogging();
            services.AddScoped<IErrorLoggingService, ErrorLoggingService>();
            services.AddScoped<IExternalApiLoggingService, ExternalApiLoggingService>();
            services.AddOptions<FileSettings>();
            services.AddScoped<IFileHelper, FileHelper>();

            // TuningSection
            services.AddScoped<ICountryService, CountryService>();
            services.AddScoped<IStateService, StateService>();
            services.AddScoped<ITownService, TownService>();
            services.AddScoped<ITownshipService, TownshipService>();
            services.AddScoped<IBloodTypeService, BloodTypeService>();
            services.AddScoped<IMaritalStatusService, MaritalStatusService>();
            services.AddScoped<IHeardAboutUsService, HeardAboutUsService>();

            // DrugSection, DrugPriceSection, MedicineSection
            services.AddScoped<IDrugHelper, DrugHelper>();
            services.AddScoped<IDrugService, DrugService>();
            services.AddScoped<IDrugCategoryService, DrugCategoryService>();
            services.AddScoped<IDrugCompanyService, DrugCompanyService>();
            services.AddScoped<IUnitService, UnitService>();
            services.AddScoped<IDrugPriceService, DrugPriceService>();
            services.AddScoped<IMedicineService, MedicineService>();
            services.AddScoped<IMedicineDoseService, MedicineDoseService>();

            // OperationSection, BundleSection
            services.AddScoped<IOperationCommonHelper, OperationCommonHelper>();
            services.AddScoped<IOperationService, OperationService>();
            services.AddScoped<IOperationCategoryService, OperationCategoryService>();
            services.AddScoped<IBundleCommonHelper, BundleCommonHelper>();
            services.AddScoped<IBundleService, BundleService>();

            return services;
        }
    }
}
