/*
 * Builds the process-wide AutoMapper configuration that converts between AICameraEvent and the
 * persistence models, and between group item and license plate types and their models.
 * InitializeMapDbModels must run before any Mapper.Map call that uses these pairs. A lock and a
 * static flag make the configuration block run once, however many callers race to it. Most pairs
 * map both ways by matching member names. The vector and write models get explicit rules that turn
 * EventDateTime into Unix milliseconds and route the person or face feature member to
 * ReIDFeatures.
 */
using AutoMapper;
using ObmeLia.Persistence.Models;
using PriviTec.Log;
using PriviTec.Utils;
using System;
using System.Runtime.ConstrainedExecution;

namespace ObmeLia.Persistence.Modules
{
    public class AutoMapperHelper
    {
        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Guards isMapperInitialized so two threads cannot both see false and configure the mapper
        /// twice.
        /// </summary>
        private static object lock_object = new object();
        /// <summary>
        /// Set only after Mapper.Initialize returns. If the configuration lambda throws, it stays
        /// false and a later call tries again.
        /// </summary>
        private static bool isMapperInitialized = false;

        public static void InitializeMapDbModels()
        {
            lock (lock_object)
            {
                if (!isMapperInitialized)
                {
                    Mapper.Initialize(cfg =>
                    {
                        // AutoMapper 8 tries the constrained LINQ helpers of newer .NET on the member types it maps by
                        // convention: float[] members are mapped by the ForMember lines, EventDateTime (Unix ms) explicitly.
                        cfg.ShouldMapProperty = property => property.GetMethod?.IsPublic == true && property.PropertyType != typeof(float[]);
                        cfg.CreateMap<AICameraEvent, EventImgModel>();
                        cfg.CreateMap<EventImgModel, AICameraEvent>();

                        cfg.CreateMap<AICameraEvent, EventImgChildModel>();
                        cfg.CreateMap<EventImgChildModel, AICameraEvent>();

                        cfg.CreateMap<AICameraEvent, EventImgParentModel>();
                        cfg.CreateMap<EventImgParentModel, AICameraEvent>();

                        cfg.CreateMap<AICameraEvent, ConsolidatedEventModel>();
                        cfg.CreateMap<ConsolidatedEventModel, AICameraEvent>();

                        // The write model stores EventDateTime as Unix milliseconds. SpecifyKind
                        // relabels the value as UTC without shifting it, so a stored 12:00 of any
                        // Kind is read as 12:00 UTC. A time one second after the epoch becomes
                        // 1000.
                        cfg.CreateMap<AICameraEvent, ConsolidatedEventWriteModel>()
                            .ForMember(dest => dest.EventDateTime, opt => opt.MapFrom(src => new DateTimeOffset(DateTime.SpecifyKind(src.EventDateTime, DateTimeKind.Utc)).ToUnixTimeMilliseconds()));

                        // For the person vector map, ReIDFeatures takes ReIDFeaturesPerson and
                        // Gender is derived from CustomTag by AIObjectTypeUtils. Other members
                        // follow name matching.
                        cfg.CreateMap<AICameraEvent, PersonVectorModel_1>()
                            .ForMember(dest => dest.EventDateTime, opt => opt.MapFrom(src => new DateTimeOffset(DateTime.SpecifyKind(src.EventDateTime, DateTimeKind.Utc)).ToUnixTimeMilliseconds()))
                            .ForMember(dest => dest.ReIDFeatures, opt => opt.MapFrom(src => src.ReIDFeaturesPerson))
                            .ForMember(dest => dest.Gender, opt => opt.MapFrom(src => AIObjectTypeUtils.GetGenderFromPersonCustomTag(src.CustomTag)));
                        // IncludeBase makes the PersonVectorModel map reuse the three ForMember
                        // rules of the PersonVectorModel_1 map instead of repeating them.
                        cfg.CreateMap<AICameraEvent, PersonVectorModel>().IncludeBase<AICameraEvent, PersonVectorModel_1>();
                        // In the reverse direction, FromUnixTimeMilliseconds(1000).UtcDateTime
                        // gives one second after the epoch with Kind Utc. A round trip keeps the
                        // clock value, truncated to whole milliseconds.
                        cfg.CreateMap<PersonVectorModel_1, AICameraEvent>()
                            .ForMember(dest => dest.EventDateTime, opt => opt.MapFrom(src => DateTimeOffset.FromUnixTimeMilliseconds(src.EventDateTime).UtcDateTime))
                            .ForMember(dest => dest.ReIDFeaturesPerson, opt => opt.MapFrom(src => src.ReIDFeatures));

                        // Same pattern as the person map, but features come from ReIDFeaturesFace
                        // and Gender comes from the face-tag helper.
                        cfg.CreateMap<AICameraEvent, FaceVectorModel_1>()
                            .ForMember(dest => dest.EventDateTime, opt => opt.MapFrom(src => new DateTimeOffset(DateTime.SpecifyKind(src.EventDateTime, DateTimeKind.Utc)).ToUnixTimeMilliseconds()))
                            .ForMember(dest => dest.ReIDFeatures, opt => opt.MapFrom(src => src.ReIDFeaturesFace))
                            .ForMember(dest => dest.Gender, opt => opt.MapFrom(src => AIObjectTypeUtils.GetGenderFromFaceCustomTag(src.CustomTag)));
                        cfg.CreateMap<AICameraEvent, FaceVectorModel>().IncludeBase<AICameraEvent, FaceVectorModel_1>();
                        cfg.CreateMap<FaceVectorModel_1, AICameraEvent>()
                            .ForMember(dest => dest.EventDateTime, opt => opt.MapFrom(src => DateTimeOffset.FromUnixTimeMilliseconds(src.EventDateTime).UtcDateTime))
                            .ForMember(dest => dest.ReIDFeaturesFace, opt => opt.MapFrom(src => src.ReIDFeatures));

                        cfg.CreateMap<GroupItem, GroupItemModel>();
                        cfg.CreateMap<GroupItemModel, GroupItem>();

                        cfg.CreateMap<LicensePlate, LicensePlateModel>();
                        cfg.CreateMap<LicensePlateModel, LicensePlate>();

                    });

                    // Set inside the lock after configuration, so later calls skip the block.
                    isMapperInitialized = true;
                }
            }
        }
    }
}
