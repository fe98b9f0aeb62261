namespace torneTec.FlexRayMM.KMatrixImporter
{
    using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces;
    using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
    using torneTec.Common.BusData.Checker.Interfaces;
    using torneTec.Common.BusData.Importer.Interfaces;
    using torneTec.Common.BusData.Model.Interfaces;
    using TorneTec.Hbc.Data;
    using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
    using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
    using torneTec.FlexRayMM.MessageManager.Interfaces;
    using torneTec.FlexRayMM.ProjectManager.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Class for the import of the CBD-Database to the FlexRay ProjectManager.
    /// </summary>
    internal partial class CBDIAdapter : ECUNetworkFileReaderWorker
    {
        /// <summary>
        /// Method that explores the ScaleConstraints that represent constraints to a SVG.
        /// Changes the data accordingly in the SVG.
        /// </summary>
        /// <param name="sourceScaleConstraints">The scale constraints from fibex that are to be analyzed and imported into Fibex.</param>
        /// <param name="coding">The coding of the SVG.</param>
        /// <param name="processedScaleConstraintIds">The list of Ids of scale constraints that are already processed.</param>
        /// <param name="NotValidAlreadyFound">The flag indicating if a NotValid-constraint already was processed.</param>
        /// <param name="ValidAlreadyFound">The flag indicating if a Valid-constraint already was processed.</param>
        /// <param name="sourceTypeRangeConstraint">Corresponding type range source constraint for the current coding.</param>
        void ExploreScaleConstraints(IList<IScaleConstraint> sourceScaleConstraints, IObjectBase coding, IList<string> processedScaleConstraintIds, ref bool NotValidAlreadyFound, ref bool ValidAlreadyFound, out IScaleConstraint sourceTypeRangeConstraint)
        {
            sourceTypeRangeConstraint = null;
            IKMatrixCodingData classCoding = this.kMatrixEntities.Coding.Data;
            foreach (IScaleConstraint sourceScaleConstraint in sourceScaleConstraints)
            {
                // Each constraint ID is recorded the first time it is seen and skipped afterwards.
                // The list is shared across calls for the same coding, so a constraint reached
                // twice (for example through two source lists) is evaluated once and cannot raise
                // a false duplicate warning or flip the found flags a second time.
                if (!processedScaleConstraintIds.Contains(sourceScaleConstraint.ID))
                {
                    processedScaleConstraintIds.Add(sourceScaleConstraint.ID);
                    if (sourceScaleConstraint.ValidityType_isSet)
                    {
                        // A NotValid constraint describes the single invalid value of the coding.
                        // At most one is accepted per coding; NotValidAlreadyFound is passed by
                        // ref so this rule also holds across calls.
                        if (sourceScaleConstraint.ValidityType == EScaleConstraintValidityType.NotValid)
                        {
                            // A second NotValid constraint marks the whole coding's invalid value
                            // as incorrect. Only the invalid value matching this constraint's type
                            // (Phys or Coded) is cleared. The other one, set by the first
                            // constraint, stays in place.
                            if (NotValidAlreadyFound)
                            {
                                // Warning: There is already a constraint of the validity type NotValid assigned to this SVG!
                                this.m_SendMessage(MessageIDList.eMessageIDCDDTable2KM_AlreadyHasInvNotValid, MessagePriority.eSystemProgress, this, new object[] { this.IdAcc.GetValue(coding) });
                                // Constraints ValidityType = "NotValid" were found more than once in a single Coding of this import! AlreadyHasInvNotValid
                                // mark (actually the whole coding) as invalid
                                classCoding.InvalidValueCorrectness.SetValue(coding, false);
                                // undo previously done setting of invalid values
                                if (sourceScaleConstraint.ConstraintType_isSet)
                                {
                                    if (sourceScaleConstraint.ConstraintType == EScaleConstraintType.Phys)
                                    {
                                        classCoding.PhysInvalidValue.SetValue(coding, null);
                                    }
                                    else if (sourceScaleConstraint.ConstraintType == EScaleConstraintType.Coded)
                                    {
                                        classCoding.CodedInvalidValue.SetValue(coding, null);
                                    }
                                }
                            }
                            else
                            {
                                // The flag is set before the limits are checked. A later NotValid
                                // constraint therefore counts as a duplicate even if this one is
                                // rejected below.
                                NotValidAlreadyFound = true;
                                // Both limits are required. If either one is missing, the invalid
                                // value of this constraint's type is cleared, but
                                // InvalidValueCorrectness is not changed here.
                                if (!sourceScaleConstraint.UpperLimit_isSet || !sourceScaleConstraint.LowerLimit_isSet)
                                {
                                    // Warning: There is no lower and/or upper limit assigned to the SVG constraint InvalidOrNotAvailable!
                                    // LimitsInvNotExisiting
                                    this.m_SendMessage(MessageIDList.eMessageIDCDDTable2KM_LimitsInvNotExisiting, MessagePriority.eSystemProgress, this, new object[] { this.IdAcc.GetValue(coding) });
                                    // Limits for constraints ValidityType = "NotValid" were not found but are required! LimitsInvNotExisiting
                                    if (sourceScaleConstraint.ConstraintType_isSet)
                                    {
                                        if (sourceScaleConstraint.ConstraintType == EScaleConstraintType.Phys)
                                        {
                                            classCoding.PhysInvalidValue.SetValue(coding, null);
                                        }
                                        else if (sourceScaleConstraint.ConstraintType == EScaleConstraintType.Coded)
                                        {
                                            classCoding.CodedInvalidValue.SetValue(coding, null);
                                        }
                                    }
                                }
                                else if (sourceScaleConstraint.UpperLimit != sourceScaleConstraint.LowerLimit)
                                {
                                    // Warning: There is more than one value in the SVG constraint InvalidOrNotAvailable's interval range!
                                    // LimitsInvHasDifLimits
                                    this.m_SendMessage(MessageIDList.eMessageIDCDDTable2KM_LimitsInvHasDifLimits, MessagePriority.eSystemProgress, this, new object[] { this.IdAcc.GetValue(coding) });
                                    // Limits for constraints ValidityType = "NotValid" have different values but different values are not allowed! LimitsInvHasDifLimits
                                    // mark (actually the whole coding) as invalid
                                    classCoding.InvalidValueCorrectness.SetValue(coding, false);
                                    // undo previously done setting of invalid values, too
                                    if (sourceScaleConstraint.ConstraintType_isSet)
                                    {
                                        if (sourceScaleConstraint.ConstraintType == EScaleConstraintType.Phys)
                                        {
                                            classCoding.PhysInvalidValue.SetValue(coding, null);
                                        }
                                        else if (sourceScaleConstraint.ConstraintType == EScaleConstraintType.Coded)
                                        {
                                            classCoding.CodedInvalidValue.SetValue(coding, null);
                                        }
                                    }
                                }
                                else if (sourceScaleConstraint.ConstraintType_isSet)
                                {
                                    // The lower limit is stored as the invalid value. Because of
                                    // the check above it is equal to the upper limit. It is
                                    // written as text using m_formatProvider. If ConstraintType is
                                    // not set, nothing is stored and correctness is left
                                    // unchanged.
                                    if (sourceScaleConstraint.ConstraintType == EScaleConstraintType.Phys)
                                    {
                                        classCoding.PhysInvalidValue.SetValue(coding, sourceScaleConstraint.LowerLimit.ToString(m_formatProvider));
                                    }
                                    else if (sourceScaleConstraint.ConstraintType == EScaleConstraintType.Coded)
                                    {
                                        classCoding.CodedInvalidValue.SetValue(coding, sourceScaleConstraint.LowerLimit.ToString(m_formatProvider));
                                    }
                                    // An interval type that is missing at either end is rejected.
                                    // Unlike the branches above, both the physical and the coded
                                    // invalid values are cleared here, whatever this constraint's
                                    // type.
                                    if (!sourceScaleConstraint.LowerLimitIntervalType_isSet || !sourceScaleConstraint.UpperLimitIntervalType_isSet)
                                    {
                                        // Warning: No interval type for lower and/or upper limit found for SVG constraint InvalidOrNotAvailable!
                                        // LimitsInvNoIntervalType
                                        this.m_SendMessage(MessageIDList.eMessageIDCDDTable2KM_LimitsInvNoIntervalType, MessagePriority.eSystemProgress, this, new object[] { this.IdAcc.GetValue(coding) });
                                        // Limits of constraints with ValidityType = "NotValid" can refer only to a closed interval! LimitsInvNoIntervalType
                                        // mark (actually the whole coding) as invalid
                                        classCoding.InvalidValueCorrectness.SetValue(coding, false);
                                        // undo previously done setting of invalid values, too
                                        classCoding.PhysInvalidValue.SetValue(coding, null);
                                        classCoding.CodedInvalidValue.SetValue(coding, null);
                                    }
                                    else if ((sourceScaleConstraint.LowerLimitIntervalType_isSet && sourceScaleConstraint.LowerLimitIntervalType != torneTec.Common.BusData.Model.Interfaces.EIntervalType.Closed)
                                     || (sourceScaleConstraint.UpperLimitIntervalType_isSet && sourceScaleConstraint.UpperLimitIntervalType != torneTec.Common.BusData.Model.Interfaces.EIntervalType.Closed))
                                    {
                                        // Warning: No closed interval type for lower and/or upper limit found for SVG constraint InvalidOrNotAvailable!
                                        // LimitsInvNoIntervalType
                                        this.m_SendMessage(MessageIDList.eMessageIDCDDTable2KM_LimitsInvNoIntervalType, MessagePriority.eSystemProgress, this, new object[] { this.IdAcc.GetValue(coding) });
                                        // Limits of constraints with ValidityType = "NotValid" can refer only to a closed interval! LimitsInvNoIntervalType
                                        // mark (actually the whole coding) as invalid
                                        classCoding.InvalidValueCorrectness.SetValue(coding, false);
                                        // undo previously done setting of invalid values, too
                                        classCoding.PhysInvalidValue.SetValue(coding, null);
                                        classCoding.CodedInvalidValue.SetValue(coding, null);
                                    }
                                    else
                                    {
                                        // Correctness is set to true only when both limits are
                                        // present and equal, the constraint type is set, and both
                                        // interval types are Closed.
                                        classCoding.InvalidValueCorrectness.SetValue(coding, true);
                                    }
                                }
                            }
                        }
                        else if (sourceScaleConstraint.ValidityType == EScaleConstraintValidityType.Valid)
                        {
                            // Valid constraints share one duplicate flag per coding, passed by
                            // ref, just like NotValid.
                            ImportValidConstraint(sourceScaleConstraint, coding, ref ValidAlreadyFound);
                        }
                        else if (sourceScaleConstraint.ValidityType == EScaleConstraintValidityType.TypeRangeConstraint)
                        {
                            sourceTypeRangeConstraint = sourceScaleConstraint;
                        }
                    }
                    else if (!sourceScaleConstraint.ValidityType_isSet)
                    {
                        ImportValidConstraint(sourceScaleConstraint, coding, ref ValidAlreadyFound);
                    }
                }
            }
        }

        /// <summary>
        /// Overload of ExploreScaleConstraints method, without out parameter and logic for type range constraints.
        /// </summary>
        /// <param name="sourceScaleConstraints">The scale constraints from fibex that are to be analyzed and imported into fibex.</param>
        /// <param name="coding">The coding of the svg.</param>
        /// <param name="processedScaleConstraintIds">The list of Ids of scale constraints that are already processed.</param>
        /// <param name="NotValidAlreadyFound">The flag indicating if a NotValid-Constraint already was processed.</param>
        /// <param name="ValidAlreadyFound">The flag indicating if a Valid-Constraint already was processed.</param>
        void ExploreScaleConstraints(IList<IScaleConstraint> sourceScaleConstraints, IObjectBase coding, IList<string> processedScaleConstraintIds, ref bool NotValidAlreadyFound, ref bool ValidAlreadyFound)
        {
            // The type range constraint that comes back is ignored by this overload.
            IScaleConstraint sourceTypeRangeConstraint;
            ExploreScaleConstraints(sourceScaleConstraints, coding, processedScaleConstraintIds, ref NotValidAlreadyFound, ref ValidAlreadyFound, out sourceTypeRangeConstraint);
        }

        /// <summary>
        /// Method that imports the content of a valid constraint to its corresponding CBD-coding.
        /// </summary>
        /// <param name="sourceScaleConstraint">The source scale constraint element from CBD.</param>
        /// <param name="coding">The target K-Matrix coding.</param>
        /// <param name="ValidAlreadyFound">Run time constraint for duplicates.</param>
        void ImportValidConstraint(IScaleConstraint sourceScaleConstraint, IObjectBase coding, ref bool ValidAlreadyFound)
        {
            IKMatrixCodingData classCoding = this.kMatrixEntities.Coding.Data;

            // Only one valid range is allowed per coding. When a second one arrives, the limits of
            // that constraint's type are cleared instead of being overwritten. The interval types
            // already set are left as they are.
            if (ValidAlreadyFound)
            {
                // Warning: There is more than one constraint assigned at this SVG!
                this.m_SendMessage(MessageIDList.eMessageIDCDDTable2KM_MoreThanOneConstraintAssigned, MessagePriority.eSystemProgress, this, new object[] { this.IdAcc.GetValue(coding) });
                // There exist more than one constraint for this coding - this is not allowed! MoreThanOneConstraintAssigned
                // instead reset existing limits, invalidity will be checked in later Checker anyhow (or wasn't and won't be imported!)
                if (sourceScaleConstraint.ConstraintType_isSet)
                {
                    if (sourceScaleConstraint.ConstraintType == EScaleConstraintType.Phys)
                    {
                        classCoding.PhysicalMaxValue.SetValue(coding, null);
                        classCoding.PhysicalMinValue.SetValue(coding, null);
                    }
                    else if (sourceScaleConstraint.ConstraintType == EScaleConstraintType.Coded)
                    {
                        classCoding.CodedMaxValue.SetValue(coding, null);
                        classCoding.CodedMinValue.SetValue(coding, null);
                    }

                }
            }
            else
            {
                // If ConstraintType is not set, no limits are written, but the constraint still
                // counts as found.
                if (sourceScaleConstraint.ConstraintType_isSet)
                {
                    // Each limit is applied on its own, so a constraint with only one limit sets
                    // only the min value or only the max value. The interval type is copied only
                    // together with its limit.
                    if (sourceScaleConstraint.LowerLimit_isSet)
                    {
                        if (sourceScaleConstraint.ConstraintType == EScaleConstraintType.Phys)
                        {
                            classCoding.PhysicalMinValue.SetValue(coding, sourceScaleConstraint.LowerLimit.ToString(m_formatProvider));
                            if (sourceScaleConstraint.LowerLimitIntervalType_isSet)
                            {
                                classCoding.PhysicalMinValueIntervalType.SetValue(coding, ConvertLimitIntervalType(sourceScaleConstraint.LowerLimitIntervalType));
                            }
                        }
                        else if (sourceScaleConstraint.ConstraintType == EScaleConstraintType.Coded)
                        {
                            classCoding.CodedMinValue.SetValue(coding, sourceScaleConstraint.LowerLimit.ToString(m_formatProvider));
                            if (sourceScaleConstraint.LowerLimitIntervalType_isSet)
                            {
                                classCoding.CodedMinValueIntervalType.SetValue(coding, ConvertLimitIntervalType(sourceScaleConstraint.LowerLimitIntervalType));
                            }
                        }
                    }

                    if (sourceScaleConstraint.UpperLimit_isSet)
                    {
                        if (sourceScaleConstraint.ConstraintType == EScaleConstraintType.Phys)
                        {
                            classCoding.PhysicalMaxValue.SetValue(coding, sourceScaleConstraint.UpperLimit.ToString(m_formatProvider));
                            if (sourceScaleConstraint.UpperLimitIntervalType_isSet)
                            {
                                classCoding.PhysicalMaxValueIntervalType.SetValue(coding, ConvertLimitIntervalType(sourceScaleConstraint.UpperLimitIntervalType));
                            }
                        }
                        else if (sourceScaleConstraint.ConstraintType == EScaleConstraintType.Coded)
                        {
                            classCoding.CodedMaxValue.SetValue(coding, sourceScaleConstraint.UpperLimit.ToString(m_formatProvider));
                            if (sourceScaleConstraint.UpperLimitIntervalType_isSet)
                            {
                                classCoding.CodedMaxValueIntervalType.SetValue(coding, ConvertLimitIntervalType(sourceScaleConstraint.UpperLimitIntervalType));
                            }
                        }
                    }
                }
                // The flag is set only on the first valid constraint. A constraint whose type is
                // neither Phys nor Coded also sets it, even though it writes nothing.
                ValidAlreadyFound = true;
            }
        }

        /// <summary>
        /// Method that converts limit interval types.
        /// </summary>
        /// <param name="intervalType">The type to be converted to the extended type set.</param>
        /// <returns>The extended type set.</returns>
        static torneTec.FlexRayMM.FlexRayDataModel.Interfaces.EIntervalType ConvertLimitIntervalType(torneTec.Common.BusData.Model.Interfaces.EIntervalType intervalType)
        {
            // Closed is the fallback. Any source interval type not listed below, including a
            // SemiClosedUpper value if the source enum defines one, is mapped to Closed.
            torneTec.FlexRayMM.FlexRayDataModel.Interfaces.EIntervalType retVal = torneTec.FlexRayMM.FlexRayDataModel.Interfaces.EIntervalType.Closed;

            switch (intervalType)
            {
                case torneTec.Common.BusData.Model.Interfaces.EIntervalType.Closed:
                    retVal = torneTec.FlexRayMM.FlexRayDataModel.Interfaces.EIntervalType.Closed;
                    break;
                case torneTec.Common.BusData.Model.Interfaces.EIntervalType.Open:
                    retVal = torneTec.FlexRayMM.FlexRayDataModel.Interfaces.EIntervalType.Open;
                    break;
                case torneTec.Common.BusData.Model.Interfaces.EIntervalType.SemiClosedLower:
                    retVal = torneTec.FlexRayMM.FlexRayDataModel.Interfaces.EIntervalType.SemiClosedLower;
                    break;
                default:
                    retVal = torneTec.FlexRayMM.FlexRayDataModel.Interfaces.EIntervalType.Closed;
                    break;
            }

            return retVal;
        }

        #region Overload methods of super class for signal elements

        /// <summary>
        /// Redefinition of the same named method of the super class to implement some copying of some signal properties directly.
        /// </summary>
        /// <param name="sourceSignal">The signal from CBD.</param>
        /// <param name="targetSignal">The newly created signal in K-Matrix.</param>
        /// <param name="targetCoding">The related coding at the signal.</param>
        void TransferSignalProperties(torneTec.Common.BusData.Model.Interfaces.IISignal sourceSignal, IObjectBase targetSignal, IObjectBase targetCoding)
        {
            IKMatrixSignalData signal = this.kMatrixEntities.Signal.Data;

            //call base method
            TransferNamedElementProperties(sourceSignal, targetSignal);

            //elementspecific import of specific Data
            signal.FibexId.SetValue(targetSignal, sourceSignal.ID);

            //Get the K-Matrix data model
            IKMatrixCodingData coding = this.kMatrixEntities.Coding.Data;
            // Any failure while converting the default produces only a warning. The signal type
            // and attributes below are still transferred.
            try
            {
                if (sourceSignal.DefaultValue_isSet)
                {
                    // With no target coding the data type stays Unknown. That case reaches the
                    // default branch and only produces a warning.
                    EDataTypes codingDataType = EDataTypes.Unknown;
                    if (targetCoding != null)
                    {
                        // If CodedDataType has no value, this line throws. The catch below turns
                        // that into the same "default not determined" warning.
                        codingDataType = coding.CodedDataType.GetValue(targetCoding).Value;
                    }
                    switch (codingDataType)
                    {
                        case EDataTypes.A_INT8:
                        case EDataTypes.A_UINT8:
                        case EDataTypes.A_INT16:
                        case EDataTypes.A_UINT16:
                        case EDataTypes.A_INT32:
                        case EDataTypes.A_UINT32:
                        case EDataTypes.A_INT64:
                        case EDataTypes.A_UINT64:
                        // All integer types and A_FLOAT64 store the default as a double. For
                        // 64-bit integers above 2^53, this can lose precision.
                        case EDataTypes.A_FLOAT64:
                            {
                                double dVal = torneTec.Common.BusData.Importer.Helper.BusDataImporterHelper.GetConvertedSignalDefaultValue<double>(sourceSignal.DefaultValue);
                                signal.CodedDefaultValue.SetValue(targetSignal, dVal);
                                break;
                            }
                        // For string codings the default may arrive as numeric text or as a
                        // boolean. With InvariantCulture, "2.0" parses to 2. A non-numeric value
                        // goes to the bool conversion, which gives 1 for true and 0 for false.
                        case EDataTypes.A_ASCIISTRING:
                            {
                                //the conversion here is going the hard way, because CBD Importer will transfer integral values (i.e. 2) as 2.0.
                                //Bool values are also stored as a string
                                string strVal = sourceSignal.DefaultValue.ToString();
                                double dVal;
                                // NumberStyles.Any also accepts thousands separators and currency
                                // symbols, so text such as "1,000" parses as 1000.
                                if (!Double.TryParse(strVal, NumberStyles.Any, CultureInfo.InvariantCulture, out dVal))
                                {
                                    // If the bool conversion fails, the exception leaves the try
                                    // block and the catch reports the default as undetermined. No
                                    // coded default is written in that case.
                                    bool bVal = torneTec.Common.BusData.Importer.Helper.BusDataImporterHelper.GetConvertedSignalDefaultValue<bool>(sourceSignal.DefaultValue);
                                    dVal = (bVal == true) ? 1 : 0;
                                }
                                signal.CodedDefaultValue.SetValue(targetSignal, dVal);
                                break;
                            }
                        default:
                            // Warning: Default value cannot be determined for signal {0}!
                            this.m_SendMessage(MessageIDList.eMessageIDCDDTable2KM_SignalDefaultCodedCouldNotBeDetermined, MessagePriority.eSystemProgress, this, new object[] { this.FibexIdAcc.GetValue(targetSignal) });
                            break;
                    }
                }
            }
            catch
            {
                // Warning: Default value cannot be determined for signal {0}!
                this.m_SendMessage(MessageIDList.eMessageIDCDDTable2KM_SignalDefaultCodedCouldNotBeDetermined, MessagePriority.eSystemProgress, this, new object[] { this.FibexIdAcc.GetValue(targetSignal) });
            }

            if (sourceSignal.SignalType_isSet)
            {
                // The calculation method and the signal type are copied independently. Each one is
                // copied only if it is set in the source.
                if (sourceSignal.SignalType.Method_isSet)
                {
                    signal.SignalCalculationMethod.SetValue(targetSignal, sourceSignal.SignalType.Method);
                }

                if (sourceSignal.SignalType.Type_isSet)
                {
                    // Bit maps to Digital. All other known values map to the target value with the
                    // same name. An unlisted source value leaves the target signal type unchanged.
                    switch (sourceSignal.SignalType.Type)
                    {
                        case torneTec.Common.BusData.Model.Interfaces.ESignalType.Analog:
                            {
                                signal.SignalType.SetValue(targetSignal, torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ESignalType.Analog);
                                break;
                            }
                        case torneTec.Common.BusData.Model.Interfaces.ESignalType.Multiplex:
                            {
                                signal.SignalType.SetValue(targetSignal, torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ESignalType.Multiplex);
                                break;
                            }
                        case torneTec.Common.BusData.Model.Interfaces.ESignalType.Text:
                            {
                                signal.SignalType.SetValue(targetSignal, torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ESignalType.Text);
                                break;
                            }
                        case torneTec.Common.BusData.Model.Interfaces.ESignalType.Bit:
                            {
                                signal.SignalType.SetValue(targetSignal, torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ESignalType.Digital);
                                break;
                            }
                        case torneTec.Common.BusData.Model.Interfaces.ESignalType.Unknown:
                            {
                                signal.SignalType.SetValue(targetSignal, torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ESignalType.Unknown);
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                }

                if (sourceSignal.SignalType.Attributes_isSet)
                {
                    // New attributes are added to the dictionary already on the target signal. If
                    // that dictionary is null, all source attributes are dropped without a
                    // warning.
                    IDictionary<string, string> sigCalcMethodAttributesItem = signal.SignalCalculationMethodAttributes.GetValue(targetSignal);

                    // The SignalCalcMethodAttributes attribute is of type Dictionary<string,string>. Since Dictionary<TKey,TValue>
                    // doesn't support duplicated keys, two options can be used:
                    // 1) fill the present values and drop duplicated entries (current first match strategy to avoid duplicated keys)
                    // 2) switch to Lookup<TKey,TValue> which supports duplicated keys
                    // We decided to go with 1).
                    if (sigCalcMethodAttributesItem != null)
                    {
                        foreach (AttributeStruct sigCalcMethodAttributeItem in sourceSignal.SignalType.Attributes)
                        {
                            // Attributes without a name cannot serve as dictionary keys. They are
                            // reported and skipped.
                            if (sigCalcMethodAttributeItem.Name_isSet)
                            {
                                // The first attribute with a given name wins. Later attributes
                                // with the same name, including ones with a different value, are
                                // reported and skipped. The same applies to names the target
                                // already held before this import.
                                if (!sigCalcMethodAttributesItem.ContainsKey(sigCalcMethodAttributeItem.Name))
                                {
                                    sigCalcMethodAttributesItem.Add(sigCalcMethodAttributeItem.Name, sigCalcMethodAttributeItem.Value);
                                }
                                else
                                {
                                    // Signal {0} has already a attribute with name {1} assigned!
                                    m_SendMessage(MessageIDList.eMessageIDKMatrixImporter_SigAlreadyHasSigCalcAttributeWithName, MessagePriority.eSystemProgress, this, new object[] { sigCalcMethodAttributeItem.Name, signal.FibexId.GetValue(targetSignal) });
                                }
                            }
                            else
                            {
                                // Signal {0} a attribute without name!
                                m_SendMessage(MessageIDList.eMessageIDKMatrixImporter_SigAlreadyHasSigCalcAttributeWithoutName, MessagePriority.eSystemProgress, this, new object[] { signal.FibexId.GetValue(targetSignal) });
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
