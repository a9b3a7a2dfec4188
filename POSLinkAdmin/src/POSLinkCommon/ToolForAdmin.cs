/*
 * Holds the list of types a DataContract JSON serializer may need to know for admin requests and
 * responses. It names object, the Request and Response bases, request and response pairs from the
 * namespaces imported above, and nested data types such as DukptKeyInformation, CardAmount and
 * MultiMerchant.
 */
using POSLinkAdmin;
using POSLinkAdmin.Device;
using POSLinkAdmin.Form;
using POSLinkAdmin.Manage;
using POSLinkAdmin.Payload;
using POSLinkAdmin.Ped;
using POSLinkAdmin.Util;
using System;
using System.Collections.Generic;

namespace POSLinkCommon
{
    /// <summary>
    /// This is a static holder only; its list is built once, before the class is first used.
    /// </summary>
    internal static class ToolForAdmin
    {
        /// <summary>
        /// Readonly fixes the reference, not the contents, so Add or Remove on this list changes it
        /// for every user. When it is handed to DataContractJsonSerializer as known types, a
        /// derived type missing here cannot be read where only its base is declared, such as
        /// Request, Response or object. A new request or response type, or a type nested in one,
        /// needs an entry here to be covered.
        /// </summary>
        internal static readonly List<Type> KnowTypeList = new List<Type> { typeof(object), typeof(POSLinkAdmin.Request), typeof(POSLinkAdmin.Response), typeof(POSLinkAdmin.Device.CameraScanRequest), typeof(POSLinkAdmin.Device.CameraScanResponse), typeof(POSLinkAdmin.Device.CardInsertDetectionRequest), typeof(POSLinkAdmin.Device.CardInsertDetectionResponse), typeof(POSLinkAdmin.Device.MifareCardRequest), typeof(POSLinkAdmin.Device.MifareCardResponse), typeof(POSLinkAdmin.Device.PrinterRequest), typeof(POSLinkAdmin.Device.PrinterResponse), typeof(POSLinkAdmin.Form.ClearMessageRequest), typeof(POSLinkAdmin.Form.ClearMessageResponse), typeof(POSLinkAdmin.Form.InputTextRequest), typeof(POSLinkAdmin.Form.InputTextResponse), typeof(RemoveCardRequest), typeof(RemoveCardResponse),typeof(ShowDialogFormRequest), typeof(ShowDialogFormResponse), typeof(ShowDialogRequest), typeof(ShowDialogResponse), typeof(ShowItemRequest), typeof(ShowItemResponse), typeof(ShowMessageCenterRequest), typeof(ShowMessageCenterResponse), typeof(ShowMessageRequest), typeof(ShowMessageResponse), typeof(ShowTextBoxRequest), typeof(ShowTextBoxResponse), typeof(ApplePayVas), typeof(CheckFileRequest), typeof(CheckFileResponse), typeof(DeleteImageRequest), typeof(DeleteImageResponse), typeof(DoSignatureRequest), typeof(DoSignatureResponse), typeof(GetSafParametersRequest), typeof(GetSafParametersResponse), typeof(GetSignatureRequest), typeof(GetSignatureResponse), typeof(GetVariableRequest), typeof(GetVariableResponse), typeof(GoogleServiceTypeBitmap), typeof(GoogleSmartTap), typeof(GoogleSmartTapCapBitmap), typeof(GoogleSmartTapPushService), typeof(InitRequest), typeof(InitResponse), typeof(InputAccountRequest), typeof(InputAccountResponse), typeof(NewService), typeof(RebootRequest), typeof(RebootResponse), typeof(ReprintRequest), typeof(ReprintResponse), typeof(ClearCardBufferRequest), typeof(ClearCardBufferResponse), typeof(ResetScreenRequest), typeof(ResetScreenResponse), typeof(ServiceUpdate), typeof(ServiceUsage), typeof(SetApplePayVasParametersRequest), typeof(SetApplePayVasParametersResponse), typeof(SetGoogleSmartTapParametersRequest), typeof(SetGoogleSmartTapParametersResponse), typeof(SetSafParametersRequest), typeof(SetSafParametersResponse), typeof(TokenAdministrativeRequest), typeof(TokenAdministrativeResponse), typeof(UpdateResourceFileRequest), typeof(UpdateResourceFileResponse), typeof(VasPushDataRequest), typeof(VasPushDataResponse), typeof(PayloadRequest), typeof(PayloadResponse), typeof(GetPedInformationRequest), typeof(GetPedInformationResponse), typeof(IncreaseKsnRequest), typeof(IncreaseKsnResponse), typeof(MacCalculationRequest), typeof(MacCalculationResponse), typeof(SessionKeyInjectionRequest), typeof(SessionKeyInjectionResponse), typeof(DukptKeyInformation), typeof(MasterSessionKeyInformation), typeof(AmountRequest), typeof(ItemDetail), typeof(OfflineInformationRequest), typeof(OfflineInformationResponse), typeof(VasResponse), typeof(CardAmount), typeof(HardwareConfigurationBitmap), typeof(MultiMerchant), typeof(SdButton), typeof(StbButton) };
    }
}
