using PriviTec.Log;
using PriviTec.Models;
using NLog;
using NLog.Fluent;

namespace ObmeLia.Persistence.Helpers
{
    public class GetSelectedGenderHelper
    {
        // UI에서 성별 필터 사용 시, 성별 선택에 대한 공통 로직. UI 의존성이 없어야하기에 분리합니다. 2025.11.28

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Person/Face 성별 필터 선택 상태를 기반으로 최종 성별 값을 계산합니다.
        /// </summary>
        /// <param name="isSelectedPersonFemale">Person 여성 선택 여부</param>
        /// <param name="isSelectedPersonMale">Person 남성 선택 여부</param>
        /// <param name="isSelectedFaceFemale">Face 여성 선택 여부</param>
        /// <param name="isSelectedFaceMale">Face 남성 선택 여부</param>
        /// <param name="isPersonOnlyCase">true: Person 단독 케이스, false: Person+Face 케이스</param>
        /// <returns>선택된 성별 값</returns>
        public static GENDER GetSelectedGender(
            bool isSelectedPersonFemale,
            bool isSelectedPersonMale,
            bool isSelectedFaceFemale,
            bool isSelectedFaceMale,
            bool isPersonOnlyCase)
        {
            if (isPersonOnlyCase)
            {
                return GetSelectedGenderPersonOnlyCase(
                    isSelectedPersonFemale,
                    isSelectedPersonMale);
            }

            return GetSelectedGenderPersonFaceCase(
                isSelectedFaceFemale,
                isSelectedFaceMale);
        }

        /// <summary>
        /// Person/Face 덤프값 기준 성별 선택 로직입니다.
        /// Face 값이 선택된 경우(1/2) Face 성별을 우선하고,
        /// Face 성별이 선택되지 않은 경우(0) Person 성별을 사용합니다.
        /// </summary>
        /// <param name="personGender">person_gender 덤프값</param>
        /// <param name="faceGender">face_gender 덤프값</param>
        public static GENDER GetSelectedGender(
            int personGender,
            int faceGender)
        {
            if (faceGender != (int)GENDER.NONE)
            {
                return (GENDER)faceGender;
            }

            return (GENDER)personGender;
        }

        /// <summary>
        /// Person 단독 모드에서의 성별 선택 로직
        /// </summary>
        private static GENDER GetSelectedGenderPersonOnlyCase(bool isSelectedPersonFemale, bool isSelectedPersonMale)
        {
            // Person 성별 선택만 가능
            if (isSelectedPersonFemale || isSelectedPersonMale)
            {
                if (isSelectedPersonFemale && isSelectedPersonMale)
                {
                    m_logger.WriteError(
                        "Both female and male person genders are selected. Only one gender should be selected.");

                    return GENDER.NONE;
                }

                return isSelectedPersonFemale ? GENDER.FEMALE : GENDER.MALE;
            }

            m_logger.WriteDebug(
                "No gender is selected. This method should only be called when gender check is required.");

            return GENDER.NONE;
        }

        /// <summary>
        /// Person/Face 케이스에서의 성별 선택 로직
        /// </summary>
        private static GENDER GetSelectedGenderPersonFaceCase(bool isSelectedFaceFemale, bool isSelectedFaceMale)
        {
            // Face 성별 선택만 가능
            if (isSelectedFaceFemale || isSelectedFaceMale)
            {
                if (isSelectedFaceFemale && isSelectedFaceMale)
                {
                    m_logger.WriteError(
                        "Both female and male face genders are selected. Only one gender should be selected.");

                    return GENDER.NONE;
                }

                return isSelectedFaceFemale ? GENDER.FEMALE : GENDER.MALE;
            }

            m_logger.WriteDebug(
                "No gender is selected. This method should only be called when gender check is required.");

            return GENDER.NONE;
        }
    }
}
