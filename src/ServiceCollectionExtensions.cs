using Chronicle.Services;
using ClinicModel;
using ClinicService.ClinicSection;
using ClinicService.ClinicSection.Helper;
using ClinicService.TuningSection;
using HealthyPlusCommonHelper.HealthyPlusFile.Services;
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

            // ClinicSection
            services.AddScoped<IClinicService, ClinicSection.ClinicService>();
            services.AddScoped<IClinicBranchService, ClinicBranchService>();
            services.AddScoped<IClinicRoomService, ClinicRoomService>();
            services.AddScoped<IClinicLockerService, ClinicLockerService>();
            services.AddScoped<IClinicStockService, ClinicStockService>();
            services.AddScoped<IClinicBankService, ClinicBankService>();
            services.AddScoped<IClinicMoneyTransactionService, ClinicMoneyTransactionService>();
            services.AddScoped<IClinicMoneyTransferService, ClinicMoneyTransferService>();
            services.AddScoped<IMoneyTransactionHelper, MoneyTransactionHelper>();
            services.AddScoped<IBranchOperationBalanceHelper, BranchOperationBalanceHelper>();
            services.AddScoped<IProfitLossReportService, ProfitLossReportService>();

            return services;
        }
    }
}
