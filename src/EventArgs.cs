/*
 * Event argument types and their delegates, carrying a text message with an error flag, a list of
 * image results, per-district startup progress, or a rectangle from a sender to its handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace LANTAVIA
{
	public class MessageEventArgs : EventArgs
	{
		public string Message { get; private set; }
		/// <summary>
		/// Defaults to false in the constructor, so callers that pass only a message raise a plain,
		/// non-error notice.
		/// </summary>
		public bool Error { get; private set; }

		public MessageEventArgs(string message, bool errorFlag = false)
		{
			Message = message;
			Error = errorFlag;
		}
	}

	public class ShowImagesEventArgs : EventArgs
	{
		/// <summary>
		/// A public field rather than a read-only property, so handlers can replace the list after
		/// construction.
		/// </summary>
		public List<ImageSearchResult> Images;

		public ShowImagesEventArgs(List<ImageSearchResult> images)
		{
			Images = images;
		}
	}

	public class StartupStatusEventArgs : EventArgs
	{
		public InitalStartupSteps Step { get; private set; }
		/// <summary>
		/// A raw district id; LandDistrict.GetName turns it into a display name, and unknown ids
		/// still produce text.
		/// </summary>
		public int District { get; private set; }

		public StartupStatusEventArgs(int district, InitalStartupSteps step)
		{
			District = district;
			Step = step;
		}
	}

	public class SizeEventArgs : EventArgs
	{
		public Rectangle Rectangle { get; private set; }

		public SizeEventArgs(Rectangle rect)
		{
			Rectangle = rect;
		}
	}

	public delegate void MessageEventHandler(object sender, MessageEventArgs e);
	public delegate void StartupStatusEventHandler(object sender, StartupStatusEventArgs e);
	public delegate void SizeEventHandler(object sender, SizeEventArgs e);

	public enum InitalStartupSteps { Downloading, Completed, Error }
}
