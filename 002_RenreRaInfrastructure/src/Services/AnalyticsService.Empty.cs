using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Analytics;
using RenreRa.Application.Interfaces;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

public sealed partial class AnalyticsService : IAnalyticsService
{
}
