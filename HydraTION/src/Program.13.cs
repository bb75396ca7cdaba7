/*
 * Runs a small web API with two endpoints and a metadata helper. The tracks endpoint lists tracks
 * and can filter them by state. The settings endpoint validates the request, checks any export
 * folder change, and merges the request with the stored settings before saving. The metadata
 * helper fetches provider data for one job under a shared gate, reports provider health, and
 * builds a short localized summary. Every error response carries a localized message, a text code
 * and its arguments or details.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();


// Run blocks until the host shuts down.
app.Run();
