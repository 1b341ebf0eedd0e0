namespace PriviTec.Models
{
 using System;
using System.Collections.Generic;

/// <summary>
/// Camera setting information for getting the current status
/// </summary>
public class LocalCameraCurrentStatusRequestInfo : ICameraCurrentStatusRequestInfo
{
    /// <summary>
    /// Serial Number of camera
    /// </summary>
    public Guid DeviceId { get; set; }

    /// <summary>
    /// A channel of the camera
    /// </summary>
    public uint Channel { get; set; }

    /// <summary>
    /// IP address of camera
    /// </summary>
    public string Address { get; set; }

    /// <summary>
    ///  Admin username of camera
    /// </summary>
    public string UserName { get; set; }

    /// <summary>
    ///  Admin password of camera
    /// </summary>
    public string Password { get; set; }

    /// <summary>
    /// Camera Supported Feature List
    /// </summary>
    public List<CameraSupportFeature> CameraSupportFeatureList { get; set; }

    /// <summary>
    /// own root
    /// </summary>
    public bool IsFederate => false;

        public LocalCameraCurrentStatusRequestInfo()
    {
    }

    /// <summary>
    /// other must not be null. Its feature list is duplicated by the main constructor.
    /// </summary>
    public LocalCameraCurrentStatusRequestInfo(LocalCameraCurrentStatusRequestInfo other) 
        : this(other.DeviceId, other.Channel, other.Address, other.UserName, other.Password, other.CameraSupportFeatureList)
    {
    }

    /// <summary>
    /// The list is copied element by element through the CameraSupportFeature copy constructor, so
    /// neither the list nor its items are shared with the caller. Null stays null and an empty list
    /// stays empty. IsFederate is fixed at false for this type.
    /// </summary>
    public LocalCameraCurrentStatusRequestInfo(Guid deviceId, uint channel, string address, string userName, string password, List<CameraSupportFeature> cameraSupportFeatureList)
    {
        List<CameraSupportFeature> cameraSupportFeatureListCopied = null;

        if (cameraSupportFeatureList != null)
        {
            cameraSupportFeatureListCopied = new List<CameraSupportFeature>(cameraSupportFeatureList.Count);
            foreach (var csf in cameraSupportFeatureList)
            {
                cameraSupportFeatureListCopied.Add(new CameraSupportFeature(csf));
            }
        }

        DeviceId = deviceId;
        Channel = channel;
        Address = address;
        UserName = userName;
        Password = password;
        CameraSupportFeatureList = cameraSupportFeatureListCopied;
    }
}

/// <summary>
/// Camera setting information for getting the current status
/// </summary>
public class FederateCameraCurrentStatusRequestInfo : ICameraCurrentStatusRequestInfo
{
    /// <summary>
    /// Serial Number of camera
    /// </summary>
    public Guid DeviceId { get; set; }

    /// <summary>
    /// A channel of the camera
    /// </summary>
    public uint Channel { get; set; }

    /// <summary>
    /// IP address of camera
    /// </summary>
    public string Address { get; set; }
    
    /// <summary>
    ///  Admin username of camera
    /// </summary>
    public string UserName { get; set; }

    /// <summary>
    ///  Admin password of camera
    /// </summary>
    public string Password { get; set; }

    /// <summary>
    /// Camera Supported Feature List
    /// </summary>
    public List<CameraSupportFeature> CameraSupportFeatureList { get; set; }

    /// <summary>
    /// Federate root unique id
    /// </summary>
    public Guid FederateRootArea { get; set; }

    /// <summary>
    /// federate root
    /// </summary>
    public bool IsFederate => true;

        public FederateCameraCurrentStatusRequestInfo()
    {
    }

    /// <summary>
    /// other must not be null. FederateRootArea is a Guid struct and is copied by value.
    /// </summary>
    public FederateCameraCurrentStatusRequestInfo(FederateCameraCurrentStatusRequestInfo other) 
        : this(other.DeviceId, other.Channel, other.Address, other.UserName, other.Password, other.CameraSupportFeatureList, other.FederateRootArea)
    {
    }

    /// <summary>
    /// The list is copied the same way as in the local variant. IsFederate is fixed at true, which
    /// marks the request as targeting a federate root.
    /// </summary>
    public FederateCameraCurrentStatusRequestInfo(Guid deviceId, uint channel, string address, string userName, string password, List<CameraSupportFeature> cameraSupportFeatureList, Guid federateRootArea)
    {
        List<CameraSupportFeature> cameraSupportFeatureListCopied = null;

        if (cameraSupportFeatureList != null)
        {
            cameraSupportFeatureListCopied = new List<CameraSupportFeature>(cameraSupportFeatureList.Count);
            foreach (var csf in cameraSupportFeatureList)
            {
                cameraSupportFeatureListCopied.Add(new CameraSupportFeature(csf));
            }
        }

        DeviceId = deviceId;
        Channel = channel;
        Address = address;
        UserName = userName;
        Password = password;
        CameraSupportFeatureList = cameraSupportFeatureListCopied;
        FederateRootArea = federateRootArea;
    }
}

/// <summary>
/// Information about the camera to be controlled
/// </summary>
 public class LocalRequestInfo : ICameraSupportFeatureControlRequestInfo
{
     /// <summary>
     /// Serial Number of camera
     /// </summary>
     public Guid DeviceId { get; set; }

     /// <summary>
     /// A channel of the camera
     /// </summary>
     public uint Channel { get; set; }

     /// <summary>
     /// IP address of camera
     /// </summary>
     public string Address { get; set; }

     /// <summary>
     ///  Admin username of camera
     /// </summary>
     public string UserName { get; set; }

     /// <summary>
     ///  Admin password of camera
     /// </summary>
     public string Password { get; set; }

    /// <summary>
    /// Camera supporting control
    /// </summary>
    public CameraSupportFeature CameraSupportFeature { get; set; }

     /// <summary>
     /// own root
     /// </summary>
    public bool IsFederate => false;
       

       public LocalRequestInfo()
    {
    }

    /// <summary>
    /// other must not be null. Its CameraSupportFeature is copied again by the main constructor.
    /// </summary>
    public LocalRequestInfo(LocalRequestInfo other) 
        : this(other.DeviceId, other.Channel, other.Address, other.UserName, other.Password, other.CameraSupportFeature)
    {
    }

    /// <summary>
    /// The feature is always passed to the CameraSupportFeature copy constructor with no null
    /// check, unlike the list constructors. IsFederate is fixed at false, which is what the
    /// control-request copy constructors use to pick this type for their cast.
    /// </summary>
    public LocalRequestInfo(Guid deviceId, uint channel, string address, string userName, string password, CameraSupportFeature cameraSupportFeature)
    {
        DeviceId = deviceId;
        Channel = channel;
        Address = address;
        UserName = userName;
        Password = password;
        CameraSupportFeature = new CameraSupportFeature(cameraSupportFeature);
    }
}

/// <summary>
/// Information about the camera to be controlled
/// </summary>
 public class FederateRequestInfo : ICameraSupportFeatureControlRequestInfo
{
     /// <summary>
     /// Serial Number of camera
     /// </summary>
     public Guid DeviceId { get; set; }

     /// <summary>
     /// A channel of the camera
     /// </summary>
     public uint Channel { get; set; }
     
     /// <summary>
     /// IP address of camera
     /// </summary>
     public string Address { get; set; }

     /// <summary>
     ///  Admin username of camera
     /// </summary>
     public string UserName { get; set; }

     /// <summary>
     ///  Admin password of camera
     /// </summary>
     public string Password { get; set; }

    /// <summary>
    /// Camera supporting control
    /// </summary>
    public CameraSupportFeature CameraSupportFeature { get; set; }

    /// <summary>
    /// Federate root unique id
    /// </summary>
    public Guid FederateRoot { get; set; }

    /// <summary>
     /// federate root
     /// </summary>
    public bool IsFederate => true;

        public FederateRequestInfo()
    {
    }

    /// <summary>
    /// other must not be null. FederateRoot is a Guid struct and is copied by value.
    /// </summary>
    public FederateRequestInfo(FederateRequestInfo other) 
        : this(other.DeviceId, other.Channel, other.Address, other.UserName, other.Password, other.CameraSupportFeature, other.FederateRoot)
    {
    }

    /// <summary>
    /// The feature is copied with no null check, as in LocalRequestInfo. IsFederate is fixed at
    /// true, so the control-request copy constructors cast to this type.
    /// </summary>
    public FederateRequestInfo(Guid deviceId, uint channel, string address, string userName, string password, CameraSupportFeature cameraSupportFeature, Guid federateRoot)
    {
        DeviceId = deviceId;
        Channel = channel;
        Address = address;
        UserName = userName;
        Password = password;
        CameraSupportFeature = new CameraSupportFeature(cameraSupportFeature);
        FederateRoot = federateRoot;
    }
}
}
