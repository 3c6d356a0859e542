/*
 * Shows gateways and servers from the data source's monitoring data as a tree that grows once a
 * second, and opens pages or instant line plots when a leaf is double-clicked. SetSourceDoc must
 * run first: it builds the tree view, its image list, the two root folders and the timer that
 * OnClosing stops. Each tick adds nodes only for names it cannot find by key, so known nodes keep
 * their state and none are removed. Every actionable node's Tag holds either a page URL relative
 * to this page, or "InstantLinePlot_" followed by a telemetry path.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GALNONIX.Satmon.CoreLib;
using System.Drawing;
using System.IO;
using System.Reflection;
using GALNONIX.TMPropagator.Monitoring;
using System.Linq;

namespace GALNONIX.TMPropagator
{
	/// <summary>
	/// A display page whose whole content is one docked tree view, filled from ORSFDataSource
	/// monitoring data.
	/// </summary>
	internal class MonitoringHomePage : DisplayPageBase
	{
		private TreeView _treeView;
		private TreeNode _gatewaysNode;
		private TreeNode _serversNode;
		private Timer _timer;

		private int _closedFolderImageIndex;
		private int _openFolderImageIndex;
		private int _linePlotImageIndex;
		private int _alphanumericImageIndex;
		private int _leanProcImageIndex;

		/// <summary>
		/// Fixed size reported through PreferredSize; Resizable lets the user change it afterwards.
		/// </summary>
		private Size _PreferredSize = new Size(400, 600);

		public override Size PreferredSize
		{
			get { return _PreferredSize; }
		}

		public override bool Resizable
		{
			get { return true; }
		}

		/// <summary>
		/// Builds the page. The tree view must exist before InitImageList, which assigns the image
		/// list to it, and the root folders must exist before the timer starts, because every tick
		/// adds children under them.
		/// </summary>
		public override void SetSourceDoc(byte[] bytes, Uri sourceURL)
		{
			_treeView                   = new TreeView();
			_treeView.Dock             = DockStyle.Fill;
			_treeView.DoubleClick     += _treeView_DoubleClick;
			
			InitImageList();

			// The tick handler and OpenInstantPlot both read this as an ORSFDataSource, so a
			// default data source of another type makes this cast throw.
			DataSource = (ORSFDataSource)mKernel.DefaultDataSource;

			mPanel.AutoScroll = true;
			mPanel.SuspendLayout();

			_gatewaysNode     = new TreeNode("Gateways");
			// Root tags are never loaded: the double-click handler returns for any node without a
			// parent.
			_gatewaysNode.Tag = "Gateways";
			_gatewaysNode.ImageIndex = _closedFolderImageIndex;
			_treeView.Nodes.Add(_gatewaysNode);

			_serversNode      = new TreeNode("Servers");
			_serversNode.Tag  = "Servers";
			_treeView.Nodes.Add(_serversNode);

			_treeView.ExpandAll();

			_timer          = new Timer();
			// A Windows Forms timer raises Tick on the UI thread, so the handler can change the
			// tree directly, here once every 1000 ms.
			_timer.Interval = 1000;
			_timer.Tick    += _timer_Tick;
			_timer.Start();

			mPanel.Controls.Add(_treeView);

			mPanel.AutoScroll = false;
			mPanel.Resize    += OnResize;
			mPanel.ResumeLayout();
		}


		/// <summary>
		/// Routes by the selected node's tag: plot tags open the instant plot template, and any
		/// other tag is loaded as a document.
		/// </summary>
		private void _treeView_DoubleClick(object sender, EventArgs e)
		{
			if (_treeView.SelectedNode == null) return;
			// Nodes without a tag, such as grouping folders, and the two root folders do nothing on
			// double-click.
			if (_treeView.SelectedNode.Tag == null || _treeView.SelectedNode.Parent == null) return;
			string tag = _treeView.SelectedNode.Tag as string;
			if (tag.StartsWith("InstantLinePlot_"))
			{
				// Strips the 16-character "InstantLinePlot_" prefix, e.g.
				// "InstantLinePlot_tmprop/servers/S1/CpuUsage" passes
				// "tmprop/servers/S1/CpuUsage".
				OpenInstantPlot(tag.Substring(16));
			}
			else
			{
				// Relative tags resolve against this page's URL, so "Log.xml?serverName=S1" loads
				// Log.xml from the same folder with that query.
				var uri = new Uri(mURL, tag);
				mKernel.LoadDoc(uri);
			}
		}



        /// <summary>
        /// Merges the current monitoring data into the tree. Lookups use the node keys given to
        /// Nodes.Add, so a name seen on an earlier tick matches its node, and only new names get a
        /// subtree.
        /// </summary>
        private void _timer_Tick(object sender, EventArgs e)
		{
			MonitoringData monitoringData = (DataSource as ORSFDataSource).MonitoringData;
			foreach (GatewayData gatewayData in monitoringData.Gateways)
			{
				// A gateway's subtree is built the first time its name appears; its endpoints and
				// streams are re-checked every tick, like server entities, so later ones are added.
				TreeNode gatewayNode = _gatewaysNode.Nodes.Find(gatewayData.name, false).FirstOrDefault<TreeNode>();
				if (gatewayNode == null)  // Not already present
				{
					// The name is both key and text; the key is what Find matches on later ticks.
					gatewayNode = _gatewaysNode.Nodes.Add(gatewayData.name, gatewayData.name);
					TreeNode gwMonNode = gatewayNode.Nodes.Add("Overview", "Overview");
					gwMonNode.Tag = "GatewayMonitoring.xml?name=" + gatewayData.name;
					gwMonNode.ImageIndex = _leanProcImageIndex;
					gwMonNode.SelectedImageIndex = _leanProcImageIndex;

					TreeNode cpuPlotNode = gatewayNode.Nodes.Add("CPU Usage", "CPU Usage");
					cpuPlotNode.Tag = "InstantLinePlot_" + "tmprop/gateways/" + gatewayData.name + "/CpuUsage";
					cpuPlotNode.ImageIndex = _linePlotImageIndex;
					cpuPlotNode.SelectedImageIndex = _linePlotImageIndex;

					TreeNode memPlotNode = gatewayNode.Nodes.Add("Memory Usage", "Memory Usage");
					memPlotNode.Tag = "InstantLinePlot_" + "tmprop/gateways/" + gatewayData.name + "/MemUsage";
					memPlotNode.ImageIndex = _linePlotImageIndex;
					memPlotNode.SelectedImageIndex = _linePlotImageIndex;

					// These two folders have no Tag, so double-clicking them does nothing; they
					// only group the nodes added below.
					gatewayNode.Nodes.Add("Server Endpoints", "Server Endpoints");
					gatewayNode.Nodes.Add("Streams", "Streams");
					TreeNode logNode = gatewayNode.Nodes.Add("Log", "Log");
					logNode.Tag = "Log.xml?gatewayName=" + gatewayData.name;
				}

				// Every gateway node gets these children when it is created, so First() finds
				// them on every tick.
				TreeNode seNode = gatewayNode.Nodes.Find("Server Endpoints", false).First();
				foreach (ServerEndpointData seData in gatewayData.ServerEndpoints)
				{
					TreeNode child = seNode.Nodes.Find(seData.Id, false).FirstOrDefault<TreeNode>();
					if (child == null)
					{
						child = seNode.Nodes.Add(seData.Id, seData.Id);
						// Added without a key, because only the endpoint nodes themselves are
						// looked up by Find.
						TreeNode currentNode = child.Nodes.Add("Message rate");
						currentNode.Tag = "InstantLinePlot_" + "tmprop/gateways/" + gatewayData.name + "/serverendpoints/" + seData.Id + "/MessageRate";
						currentNode.ImageIndex                = _linePlotImageIndex;
						currentNode.SelectedImageIndex        = _linePlotImageIndex;
						currentNode                           = child.Nodes.Add("Current queue size");
						currentNode.Tag                       = "InstantLinePlot_" + "tmprop/gateways/" + gatewayData.name + "/serverendpoints/" + seData.Id + "/CurrentQueueSize";
						currentNode.ImageIndex                = _linePlotImageIndex;
						currentNode.SelectedImageIndex        = _linePlotImageIndex;
					}
				}

				TreeNode stNode = gatewayNode.Nodes.Find("Streams", false).First();
				foreach (string hdName in gatewayData.GetStreamHandlerNames())
				{
					TreeNode child = stNode.Nodes.Find(hdName, false).FirstOrDefault<TreeNode>();
					if (child == null)
					{
						child = stNode.Nodes.Add(hdName, hdName);
						TreeNode currentNode = child.Nodes.Add("Overview", "Overview");
						currentNode.Tag = "StreamMonitoring.xml?gatewayName=" + gatewayData.name + "&streamName=" + hdName;
						currentNode.ImageIndex = _leanProcImageIndex;
						currentNode.SelectedImageIndex = _leanProcImageIndex;
						// The key differs from the text "Message rate" and is not looked up later.
						currentNode = child.Nodes.Add(hdName+"_Plot", "Message rate");
						currentNode.Tag = "InstantLinePlot_" + "tmprop/gateways/" + gatewayData.name + "/streamhandlers/" + hdName + "/MessageRate";
						currentNode.ImageIndex = _linePlotImageIndex;
						currentNode.SelectedImageIndex = _linePlotImageIndex;
					}
				}
			}
			// Servers follow the same pattern as gateways: a fixed subtree on first sight, then an
			// Entities folder checked each tick for new entity names.
			foreach (string serverName in monitoringData.ServerNames)
			{
				TreeNode ServerNode = _serversNode.Nodes.Find(serverName, false).FirstOrDefault<TreeNode>();
				if (ServerNode == null)
				{
					ServerNode = _serversNode.Nodes.Add(serverName, serverName);
					TreeNode serMonNode = ServerNode.Nodes.Add("Overview", "Overview");
					serMonNode.Tag = "ServerMonitoring.xml?serverName=" + serverName;
					serMonNode.ImageIndex = _leanProcImageIndex;
					serMonNode.SelectedImageIndex = _leanProcImageIndex;
					TreeNode cpuPlotNode = ServerNode.Nodes.Add("CPU Usage", "CPU Usage");
					cpuPlotNode.Tag = "InstantLinePlot_" + "tmprop/servers/"+serverName+"/CpuUsage";
					cpuPlotNode.ImageIndex = _linePlotImageIndex;
					cpuPlotNode.SelectedImageIndex = _linePlotImageIndex;
					TreeNode memPlotNode = ServerNode.Nodes.Add("Memory Usage", "Memory Usage");
					memPlotNode.Tag = "InstantLinePlot_" + "tmprop/servers/" + serverName + "/MemUsage";
					memPlotNode.ImageIndex = _linePlotImageIndex;
					memPlotNode.SelectedImageIndex = _linePlotImageIndex;
					ServerNode.Nodes.Add("Entities", "Entities");
					TreeNode clientsNode = ServerNode.Nodes.Add("Clients", "Clients");
					clientsNode.Tag = "Clients.xml?serverName=" + serverName;
					TreeNode logNode = ServerNode.Nodes.Add("Log", "Log");
					logNode.Tag = "Log.xml?serverName=" + serverName;
				}

				var entitiesNode = ServerNode.Nodes.Find("Entities", false).First();
				// Entity names are read per server on every tick, so entities that appear later
				// are still added.
				ServerData serverData = monitoringData.GetServerData(serverName);

				foreach (string entityName in serverData.EntityNames)
				{
					if (entitiesNode.Nodes.Find(entityName, false).Length == 0) // Not already present
					{
						TreeNode entityNode = entitiesNode.Nodes.Add(entityName, entityName);
						// Unlike endpoint and stream nodes, an entity node has its own Tag, so
						// double-clicking it loads the entity page.
						entityNode.Tag = "EntityMonitoring.xml?server=" + serverName + "&entity=" + entityName;
						TreeNode plotNode= entityNode.Nodes.Add(entityName + "_Plot", "Memory Blocks");
						plotNode.Tag = "InstantLinePlot_" + "tmprop/servers/" + serverName + "/entities/"+entityName+"/memoryblocks";
						plotNode.ImageIndex = _linePlotImageIndex;
						plotNode.SelectedImageIndex = _linePlotImageIndex;
						plotNode = entityNode.Nodes.Add(entityName+"_ClientCount", "Client Count");
						plotNode.Tag= "InstantLinePlot_" + "tmprop/servers/" + serverName + "/entities/" + entityName + "/clientcount";
						plotNode.ImageIndex = _linePlotImageIndex;
						plotNode.SelectedImageIndex = _linePlotImageIndex;
					}
				}
			}
		}


		/// <summary>
		/// Finds a plot page template and loads it for the given telemetry path. Order: the project
		/// property InstantPlotTemplateUrl, resolved against the data source URI; otherwise
		/// Pages/InstantLinePlot.xml under the project root; otherwise
		/// InstantLineplotPageTemplate.xml in the application folder. If none is found, only a
		/// warning is logged.
		/// </summary>
		private void OpenInstantPlot(string parameter)
		{
			// Find the ILP template, first in the Project properties, then next to the application.
			Uri urlTemplate = null;
			string iplPageTemplate = null;
			var prop = DataSource.Project.GetProjectProperty("InstantPlotTemplateUrl");
			// The property may be a list of variants, whose first value is used, a Uri or a plain
			// string; any other type leaves the template unset.
			if (prop is List<ValVariant>) iplPageTemplate = (prop as List<ValVariant>)[0].Value as string;
			else if (prop is Uri) iplPageTemplate = (prop as Uri).ToString();
			else if (prop is string) iplPageTemplate = prop as string;

			if (string.IsNullOrEmpty(iplPageTemplate))
			{
				try
				{
					var projUrl = DataSource.Project.GetProjectProperty(ProjectProperties.ProjectRoot) as Uri;
					urlTemplate = new Uri(projUrl, "Pages/InstantLinePlot.xml");
					// Only file URIs are checked for existence; any failure in this block leaves
					// the template null, which leads to the application-folder fallback.
					if (urlTemplate.IsFile && !File.Exists(urlTemplate.LocalPath)) urlTemplate = null;
				}
				catch (Exception) { }
			}
			else urlTemplate = new Uri(DataSource.SourceURI, iplPageTemplate);


			if (urlTemplate == null)
			{
				string basePath = Application.StartupPath;
				string InstantPlotPageTemplate = basePath + "\\InstantLineplotPageTemplate.xml";

				if (File.Exists(InstantPlotPageTemplate)) urlTemplate = new Uri(InstantPlotPageTemplate);
			}

			if (urlTemplate != null)
			{
				// The path goes in upper case as both mnemonic and title, e.g.
				// "tmprop/servers/S1/CpuUsage" becomes "TMPROP/SERVERS/S1/CPUUSAGE".
				string tlm = parameter.ToUpperInvariant();
				var p = new Dictionary<string, string>();
				p.Add("mnemonic", tlm);
				p.Add("title", tlm);
				// The parameters, encoded by QueryUtils, are appended after "?" to the template
				// URL.
				urlTemplate = new Uri(urlTemplate.ToString() + "?" + QueryUtils.EncodeParameters(p));
				DataSource.SatmonKernel.LoadDoc(urlTemplate);
			}
			else Log.CreateLogMessage("No instant plot template specified or found in application directory", LogEntryType.Warning);
		}


		private void OnResize(object sender, EventArgs e)
		{
			mPanel.SuspendLayout();
			mPanel.ResumeLayout();
		}

		/// <summary>
		/// Ends the 1-second refresh started in SetSourceDoc.
		/// </summary>
		public override void OnClosing()
		{
			base.OnClosing();
			// Without stopping, ticks would keep filling the tree after the page closes.
			_timer.Stop();
		}


		public override bool SupportsCopyToClipboard
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Snapshots are not offered for this page.
		/// </summary>
		public override bool CanDoSnapshot()
		{
			return false;
		}
		public override string SnapshotSuffix()
		{
			return "png";
		}

		/// <summary>
		/// The index fields mirror the order of the loads below, so reordering or inserting a load
		/// means updating the matching field.
		/// </summary>
		private void InitImageList()
		{
			ImageList imageList = new ImageList();
			LoadImageFromResource("GALNONIX.TMPropagator.images.ClosedFolder.ICO", imageList);		// Index == 0
			LoadImageFromResource("GALNONIX.TMPropagator.images.openfolder.ico", imageList);		// Index == 1
			LoadImageFromResource("GALNONIX.TMPropagator.images.lineplot.ICO", imageList);		// Index == 2
			LoadImageFromResource("GALNONIX.TMPropagator.images.alphanumeric.ICO", imageList);	// Index == 3
			LoadImageFromResource("GALNONIX.TMPropagator.images.leanproc.ICO", imageList);		// Index == 4

			_closedFolderImageIndex = 0;
			_openFolderImageIndex = 1;
			_linePlotImageIndex = 2;
			_alphanumericImageIndex = 3;
			_leanProcImageIndex = 4;

			_treeView.ImageList = imageList;
			_treeView.ShowNodeToolTips = true;
		}

		/// <summary>
		/// Reads an embedded image from this class's assembly by manifest name; a wrong name yields
		/// a null stream, and adding the image then fails.
		/// </summary>
		private void LoadImageFromResource(string resourceName, ImageList imageList)
		{
			Assembly assy = this.GetType().Assembly;
			Stream memBitmapstream = assy.GetManifestResourceStream(resourceName);
			imageList.Images.Add(Image.FromStream(memBitmapstream));
			memBitmapstream.Close();
		}
	}
}
