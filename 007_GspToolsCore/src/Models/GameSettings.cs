namespace GspTools.Core.Models;

// The simulator's own settings types, as its BinaryFormatter streams (Settings.vgs,
// dpsV2x3.gss) hold them. GsProSerializationBinder binds them by type name; the field
// names and types are the stream's, so they stay public fields with these exact names.

[Serializable]
public class GameSettings
{
    public GameData Game_s = new();
    public GraphicsData Graphics_s = new();
    public PlayerData[] PlayerData_a = [];
}

[Serializable]
public class GameData
{
    public string CourseFolder = "";
    public float AutoPuttRingOnePutt;
    public float AutoPuttRingTwoPutt;
    public int MinStroke_s;
}

[Serializable]
public class GraphicsData
{
}

[Serializable]
public class PlayerData
{
    public bool valid;
    public string Name = "";
    public string Email = "";
    public long uid;
    public int hcp;
    public int prefLength;
    public int prefTee;
    public bool hand;
    public int miniMapLocation;
    public bool UseGSPHC;
    public int Realism;
    public float BallCurvature;
    public int PlayMode;
    public float ShotBoost;
    public int ShootBoostType;
    public int Op36Level;
    public Guid PlayerID;
}

[Serializable]
public class DataPanelsSetting
{
    public int[] datasource = new int[12];
    public bool[] metric = new bool[12];
    public bool[] enabled = new bool[12];
    public int[] pdatasource = new int[12];
    public bool[] pmetric = new bool[12];
    public bool[] penabled = new bool[12];
}
