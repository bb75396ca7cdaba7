/*
 * Wires the dashboard's helper functions and request pipeline around shared state: settings loaded
 * from the repository root under one lock, a download pool database context opened fresh for each
 * call, an error journal, the download queue and the licence gate. The helpers are handed to
 * services as delegates, so every call rereads settings and sees the latest saved values. Requests
 * pass through middleware in a fixed order: host check, track numbering after a successful session
 * write, API token, licence class, then the archived-session guard. Only then do the index page or
 * the licence actions answer.
 */
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using EvdaVo.HydraTION.Cosine;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Dashboard.Licensing;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Metadata;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;
using EvdaVo.License.Client;

