/*
 * Runs the local web service's HTTP API: it sets up and reports local audio analysis, serves
 * waveform previews from a per-file cache, proxies catalogue search, similar-track, track and
 * playlist calls, queues media downloads, and reads, refreshes and edits track metadata. Catalogue
 * handlers build a fresh client through cosineClient and send every failure to errorProblem, which
 * records it with observeError and picks a status code. Every metadata handler first resolves the
 * session name and file through catalog.BuildMetadataQuery. Manual refreshes are serialised by
 * metadataGate.
 */
using System.Linq.Expressions;
using System.Threading.Channels;
using Microsoft.AspNetCore.Mvc;
using SpotifyAPI.Web;
using Soulseek;
using TagLib;
using EvdaVo.HydraTION.Cosine;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.Export;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Metadata;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Tags;

