namespace NullLauncher;

public partial class MainForm
{
    private System.ComponentModel.IContainer components = null;
    private TextBox txtInstallDir = null!;
    private TextBox txtManifest = null!;
    private Button btnBrowse = null!;
    private Button btnCheck = null!;
    private Button btnRepair = null!;
    private Button btnPlay = null!;
    private Button btnCancel = null!;
    private ProgressBar progressBar = null!;
    private Label lblStatus = null!;
    private Label lblDetail = null!;
    private Label lblVersion = null!;
    private Label lblInstall = null!;
    private Label lblManifest = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        txtInstallDir = new TextBox();
        txtManifest = new TextBox();
        btnBrowse = new Button();
        btnCheck = new Button();
        btnRepair = new Button();
        btnPlay = new Button();
        btnCancel = new Button();
        progressBar = new ProgressBar();
        lblStatus = new Label();
        lblDetail = new Label();
        lblVersion = new Label();
        lblInstall = new Label();
        lblManifest = new Label();
        SuspendLayout();

        Text = "MelraZo Launcher";
        ClientSize = new Size(560, 280);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9f);

        lblInstall.AutoSize = true;
        lblInstall.Location = new Point(16, 16);
        lblInstall.Text = "Install folder";

        txtInstallDir.Location = new Point(16, 36);
        txtInstallDir.Size = new Size(420, 23);
        txtInstallDir.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        btnBrowse.Location = new Point(448, 35);
        btnBrowse.Size = new Size(96, 25);
        btnBrowse.Text = "Browse...";
        btnBrowse.Click += btnBrowse_Click;

        lblManifest.AutoSize = true;
        lblManifest.Location = new Point(16, 72);
        lblManifest.Text = "Manifest URL";

        txtManifest.Location = new Point(16, 92);
        txtManifest.Size = new Size(528, 23);
        txtManifest.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        progressBar.Location = new Point(16, 136);
        progressBar.Size = new Size(528, 22);
        progressBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        lblStatus.AutoSize = true;
        lblStatus.Location = new Point(16, 168);
        lblStatus.MaximumSize = new Size(528, 0);
        lblStatus.Text = "Ready.";

        lblDetail.AutoSize = true;
        lblDetail.Location = new Point(16, 192);
        lblDetail.MaximumSize = new Size(528, 0);
        lblDetail.ForeColor = Color.DimGray;
        lblDetail.Text = "";

        lblVersion.AutoSize = true;
        lblVersion.Location = new Point(16, 216);
        lblVersion.ForeColor = Color.DimGray;
        lblVersion.Text = "Server: —";

        btnCheck.Location = new Point(16, 244);
        btnCheck.Size = new Size(100, 28);
        btnCheck.Text = "Check";
        btnCheck.Click += btnCheck_Click;

        btnRepair.Location = new Point(124, 244);
        btnRepair.Size = new Size(100, 28);
        btnRepair.Text = "Repair";
        btnRepair.Click += btnRepair_Click;

        btnCancel.Location = new Point(232, 244);
        btnCancel.Size = new Size(100, 28);
        btnCancel.Text = "Cancel";
        btnCancel.Enabled = false;
        btnCancel.Click += btnCancel_Click;

        btnPlay.Location = new Point(444, 244);
        btnPlay.Size = new Size(100, 28);
        btnPlay.Text = "Play";
        btnPlay.Click += btnPlay_Click;

        Controls.Add(lblInstall);
        Controls.Add(txtInstallDir);
        Controls.Add(btnBrowse);
        Controls.Add(lblManifest);
        Controls.Add(txtManifest);
        Controls.Add(progressBar);
        Controls.Add(lblStatus);
        Controls.Add(lblDetail);
        Controls.Add(lblVersion);
        Controls.Add(btnCheck);
        Controls.Add(btnRepair);
        Controls.Add(btnCancel);
        Controls.Add(btnPlay);
        ResumeLayout(false);
        PerformLayout();
    }
}
