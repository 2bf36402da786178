/*
 * Holds three small implementations. The first writes each user operation as one Info line through
 * the injected logger. The second maps a stored rotate state, by its text, to rotate commands. The
 * third reads the skin name from the application config.
 */
using System.Collections.Generic;
using System.Configuration;
using MovieMaker.Common;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models;
using MovieMaker.Models.Model.EnumType;

namespace MovieMaker.Infrastructure
{
    /// <summary>
    /// The user-operation log, written through the logger.
    /// </summary>
    public class UserOperateData : IUserOperateData
    {
        private readonly ILog m_logger;

        public UserOperateData(ILog logger)
        {
            m_logger = logger;
        }

        public void GeneralOperate(string operate, string content, bool flag)
        {
            // The flag is written as True or False.
            m_logger.Log(LogType.Info, string.Format("operate {0}: {1} ({2})", operate, content, flag));
        }

        public void SourceMateriaOperate(OperateCommand cmd, string displayName, string fileFormat, string fileSize, string resolution, int fpsLength, string description, MaterialModel model)
        {
            // The file size is a preformatted string, and the word bytes is placed after it as
            // given.
            m_logger.Log(LogType.Info, string.Format("material {0}: {1} {2} {3} bytes {4} {5} frames, {6}", cmd, displayName, fileFormat, fileSize, resolution, fpsLength, description));
        }

        public void MeterialOperate(UserOperateLogType type, string name, OperateCommand cmd, string description)
        {
            m_logger.Log(LogType.Info, string.Format("{0} {1} {2}: {3}", type, cmd, name, description));
        }
    }

    /// <summary>
    /// A clip's stored rotate state is "Rotate90", "Rotate180" or "Rotate270".
    /// </summary>
    public class RotateFlipStateManager : IRotateFlipStateManager
    {
        public IEnumerable<OperationCmd> Match(object state)
        {
            // Matching on ToString lets an enum value or a string with the same text both match. A
            // null state becomes a null string and falls to the default, as does any spelling in
            // another case, such as rotate90.
            switch (state?.ToString())
            {
                case "Rotate90":
                    return new[] { new OperationCmd { Angle = 90 } };
                case "Rotate180":
                    return new[] { new OperationCmd { Angle = 180 } };
                case "Rotate270":
                    return new[] { new OperationCmd { Angle = 270 } };
                default:
                    // An unknown state gives an empty array, not null, so callers can enumerate
                    // the result without checking.
                    return new OperationCmd[0];
            }
        }
    }

    /// <summary>
    /// The skin named by the Skin setting.
    /// </summary>
    public class SkinManager : ISkinManger
    {
        /// <summary>
        /// The setting is read on every access, and a missing Skin key falls back to darkskin.
        /// </summary>
        public string CurrentSkin => ConfigurationManager.AppSettings["Skin"] ?? "darkskin";
    }
}
