/*
 * Asks every connected arrivals-screen client to play a sound file. It checks that the path
 * exists, registers the file with SoundFileRegistry to get an id computed from its content, builds
 * a URL from that id, and broadcasts a PlaySound call with the display code and optional order
 * ids. Every failure returns false instead of throwing.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.SignalR;
using Brarovo.Front.Api.Arrivals.Hubs;
using Brarovo.Front.Api.Arrivals.Hubs.Interfaces;

namespace Brarovo.Front.Api.Arrivals.Services
{
	public class SoundPlayService
	{
		private readonly IHubContext<ArrivalsScreenHub, IArrivalsScreenHubClient> customerScreenHubContext;
		private readonly SoundFileRegistry soundFileRegistry;

		public SoundPlayService(IHubContext<ArrivalsScreenHub, IArrivalsScreenHubClient> customerScreenHubContext, SoundFileRegistry soundFileRegistry)
		{
			this.customerScreenHubContext = customerScreenHubContext;
			this.soundFileRegistry = soundFileRegistry;
		}

		/// <summary>
		/// Sends sound playback command to all connected clients
		/// </summary>
		/// <param name="soundFilePath">Full path to sound file</param>
		/// <param name="displayCode">Display code for monitor group</param>
		/// <param name="orderId">Optional order id</param>
		/// <param name="kitchenOrderId">Optional kitchen order id</param>
		/// <returns>True if command was sent successfully</returns>
		public bool Play(string soundFilePath, string displayCode, string orderId = null, string kitchenOrderId = null)
		{
			if (string.IsNullOrEmpty(soundFilePath))
			{
				PluginContext.Log.Warn("SoundPlayService.Play: path is empty");
				return false;
			}

			if (!File.Exists(soundFilePath))
			{
				PluginContext.Log.Warn($"SoundPlayService.Play: file not found {soundFilePath}");
				return false;
			}

			PluginContext.Log.Info($"SoundPlayService.Play: start, file={soundFilePath}, displayCode={displayCode ?? string.Empty}, fileSize={new FileInfo(soundFilePath).Length}");

			try
			{
				// The id is a hash of the file's bytes, so replaying identical content yields the
				// same id and URL.
				string audioId = soundFileRegistry.Register(soundFilePath);
				// Clients fetch the audio by this id, not by the local disk path.
				string url = "/api/sound/" + audioId;
				PluginContext.Log.Info($"SoundPlayService.Play: registered audioId={audioId}, url={url}, file={soundFilePath}, displayCode={displayCode ?? string.Empty}, orderId={orderId ?? string.Empty}, kitchenOrderId={kitchenOrderId ?? string.Empty}");

				CustomerScreenHubRegistry.Broadcast(
					clients => clients.PlaySound(audioId, displayCode, url, orderId, kitchenOrderId));

				PluginContext.Log.Info($"SoundPlayService.Play: sent command {audioId} ({soundFilePath}) to all monitors (displayCode={displayCode})");
				// True only means the registration and broadcast calls returned without throwing;
				// any exception from hashing or broadcasting is caught below and returns false.
				return true;
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error($"Unable to send sound {soundFilePath}: {ex}");
				return false;
			}
		}
	}
}
