// Namespaces that files of the app import but that hold no type of their own.
namespace TaldeNo.Interfaces { }
namespace TaldeNo.Enums { }
namespace TaldeNo.Utility { }
namespace TaldeNo.UserControls { }
namespace TaldeNo.Resources.Constants { }
namespace TaldeNo.Helper.Storage { }
namespace TaldeNo.Helper.Constants { }
namespace TaldeNo.Models.ServerResponceModels { }
namespace TaldeNo.Views.Base { }
namespace TaldeNo.Views.MobileStops { }
namespace TaldeNo.Services.Core { }
namespace TaldeNo.Services.Local { }
namespace TaldeNo.Services.Interface { }
namespace TaldeNo.Services.APIService { }
namespace TaldeNo.Services.DTO.FreightPaperworkIssue { }
namespace TaldeNo.Services.AppServices.Interfaces { }
