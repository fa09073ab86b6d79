using braroria.pl;

namespace braroria.matrix.cfg
{
    /// <summary>
    /// Базовый класс для оболочек компонент управления.
    /// </summary>
	public class CManagerWrapper
	{
        //
        // Public Section
        //

        // Имя конфигурационного объекта на сервере.
        public const string CFG_MANAGER_OBJECT_NAME = "Config";

        // Имя корневой ветви конфигурации.
        public const string CONFIGURATION_BRANCH_NAME = "Configuration";

        // Имена поддерживаемых методов.
        public const string METHOD_Browse       = "Browse";
        public const string METHOD_GetItem      = "GetItem";
        public const string METHOD_RemoveItem   = "RemoveItem";
        public const string METHOD_RemoveBranch = "RemoveBranch";
        public const string METHOD_CreateBranch = "CreateBranch";
        public const string METHOD_GetDescriptor= "GetDescriptor";
        public const string METHOD_CheckNames   = "CheckNames";

        // Имена параметров методов
        public const string PARAM_Name  = "Name";
        public const string PARAM_Value = "Value";
        public const string PARAM_Desc  = "Desc";
        public const string PARAM_Root  = "Root";
        public const string PARAM_IsSet = "IsSet";

        /// <summary>
        /// Общий метод вызова методов компоненты CConfigMgr. Синхронный вызов.
        /// </summary>
        /// <param name="aMethodName">Имя вызываемого метода</param>
        /// <param name="aPath">имя элемента или ветви, к которому будет применён метод</param>
        /// <param name="aTimeOutMs">
        ///  Максимальное время выполнения.
        ///  После истечения этого времени занчение outList / outError не определены.
        /// </param> 
        ///
        /// <param name="outList">Полученный результат. В случае отсутствия - null</param>
        /// <param name="outError">Ошибки вызова</param>
        /// <returns>true, если запрос выполнен удачно</returns>
        private bool CallMethod
           (string aMethodName, string aPath, uint aTimeOutMs,
            ref CPropertyList outList, ref CError outError)
        {
            // Every request carries the path under PARAM_Name and the fixed root branch name under
            // PARAM_Root, so aPath is resolved relative to "Configuration" on the server side.
            CPropertyList lParam=new CBranch();
            lParam.AddPropertyValue(PARAM_Name, aPath);
            lParam.AddPropertyValue(PARAM_Root, CONFIGURATION_BRANCH_NAME);

            // Runs synchronously at the highest priority against the "Config" object of the
            // component named at construction; the caller blocks for up to aTimeOutMs.
            return CMatrixSubsystem.SynchRequest
                              (mManagerName, aMethodName, lParam,
                               ref outList, ref outError,
                               CFG_MANAGER_OBJECT_NAME, aTimeOutMs, TPriority.PRIORITY_HIGHEST);
        }

        /// <summary>
        /// Общий метод вызова методов компоненты CConfigMgr. Синхронный вызов.
        /// </summary>
        /// <param name="aMethodName">Имя вызываемого метода</param>
        /// <param name="aPath">имя элемента или ветви, к которому будет применён метод</param>
        /// <param name="aTimeOutMs">
        ///  Максимальное время выполнения.
        ///  После истечения этого времени занчение outList / outError не определены.
        /// </param> 
        /// <param name="outError">Ошибки вызова</param>
        /// <returns>true, если запрос выполнен удачно</returns>
        private bool CallMethod
           (string aMethodName, string aPath, uint aTimeOutMs,
            ref CError outError)
        {
            // Callers of this overload get no result list; the local is only a sink for the ref
            // parameter.
            CPropertyList outList = null;
            return CallMethod(aMethodName, aPath, aTimeOutMs, ref outList, ref outError);
        }


        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="aManagerName">имя компонеты на сервере</param>
        public CManagerWrapper(string aManagerName)
        {
            // The name is stored as given and used as the target component in every request; it is
            // not checked here.
            mManagerName = aManagerName;
        }

        /// <summary>
        /// Получить информацию об элементах ветви.
        /// </summary>
        /// <param name="aPath">Полный путь к нужной ветви (например, CCD/Configuration/CM/Models)</param>
        /// <param name="aTimeOutMs">Максимальное время выполнения.
        ///  После истечения этого времени занчение outList / outError не определены.
        /// </param>
        /// <param name="outList">Результат - таблица с найденными элементами и ветвями</param>
        /// <param name="outError">Ошибки выполнения</param>
        /// <returns>true, если запрос выполнен удачно</returns> 
        public bool Browse(string aPath, uint aTimeOutMs, ref CPropertyList outList, ref CError outError)
        {
            return CallMethod(METHOD_Browse, aPath, aTimeOutMs, ref outList, ref outError);
        }

        /// <summary>
        /// Получить информацию об элементах ветви с тайм-аутом по умолчанию (100 с).
        /// </summary>
        /// <param name="aPath">Полный путь к нужной ветви (например, CCD/Configuration/CM/Models)</param>
        /// <param name="outList">Результат - таблица с найденными элементами и ветвями</param>
        /// <param name="outError">Ошибки выполнения</param>
        /// <returns>true, если запрос выполнен удачно</returns> 
        public bool Browse(string aPath, ref CPropertyList outList, ref CError outError)
        {
            return Browse(aPath, CMatrixSubsystem.DefaultTimeoutMs, ref outList, ref outError);
        }

        /// <summary>
        /// Получить значение элемента конфигурации.
        /// </summary>
        /// <param name="aPath">Путь к элементу</param>
        /// <param name="aDefaultValue">Значение по умолчанию</param>
        /// <param name="aDesc">Описание элемента, если в хранилище его еще нет</param>
        /// <param name="aTimeOutMs">Максимальное время выполнения.
        ///  После истечения этого времени занчение outList / outError не определены.
        /// </param>
        /// <param name="outValue">получаемое значение</param>
        /// <param name="outError">ошибки довызова</param>
        /// <returns>true, если запрос выполнен удачно</returns> 
        public bool GetItem(string aPath, string aDefaultValue, string aDesc,
                            uint aTimeOutMs, ref string outValue, ref CError outError)
        {
            // Sends the default value and description with the read so the server can use them if
            // the item is not yet stored, per the documented aDesc meaning.
            CPropertyList lParam=new CBranch();
            lParam.AddPropertyValue(PARAM_Name, aPath);
            lParam.AddPropertyValue(PARAM_Root, CONFIGURATION_BRANCH_NAME);
            lParam.AddPropertyValue(PARAM_Value, aDefaultValue);
            lParam.AddPropertyValue(PARAM_Desc, aDesc);

            CPropertyList outList = null;

            if (CMatrixSubsystem.SynchRequest
                                  (mManagerName, METHOD_GetItem, lParam,
                                   ref outList, ref outError,
                                   CFG_MANAGER_OBJECT_NAME, aTimeOutMs, TPriority.PRIORITY_HIGHEST))
            {
                // Takes the first value of the reply; this assumes a successful reply always holds
                // at least one entry, otherwise GetPosV(0) is dereferenced without a check.
                outValue=outList.GetPosV(0).DC.GetStringValue();
                return true;
            };

            // On failure outValue keeps whatever the caller passed in.
            return false;
        }

        /// <summary>
        /// Получить значение элемента конфигурации с таймаутом по умолчанию 100 с.
        /// </summary>
        /// <param name="aPath">Путь к элементу</param>
        /// <param name="aDefaultValue">Значение по умолчанию</param>
        /// <param name="aDesc">Описание элемента, если в хранилище его еще нет</param>
        /// <param name="outError">ошибки довызова</param>
        /// <returns>true, если запрос выполнен удачно</returns> 
        public bool GetItem(string aPath, string aDefaultValue, string aDesc, 
                            ref string outValue, ref CError outError)
        {
            return GetItem(aPath, aDefaultValue, aDesc, CMatrixSubsystem.DefaultTimeoutMs, ref outValue, ref outError);
        }


        /// <summary>
        /// Установить значение элемента конфигурации.
        /// </summary>
        /// <param name="aPath">Путь к элементу</param>
        /// <param name="aValue">Устанавливаемое значение</param>
        /// <param name="aTimeOutMs">Максимальное время выполнения.
        ///  После истечения этого времени занчение outList / outError не определены.
        /// </param>
        /// <param name="outError">ошибки довызова</param>
        /// <returns>true, если запрос выполнен удачно</returns> 
        public bool SetItem(string aPath, string aValue, uint aTimeOutMs, ref CError outError)
        {
            // A write goes through the same GetItem method as a read; the IsSet flag set to true
            // is what distinguishes it.
            CPropertyList lParam=new CBranch();
            lParam.AddPropertyValue(PARAM_Name, aPath);
            lParam.AddPropertyValue(PARAM_Root, CONFIGURATION_BRANCH_NAME);
            lParam.AddPropertyValue(PARAM_Value, aValue);
            lParam.AddPropertyValue(PARAM_IsSet, true);

            CPropertyList outList = null;

            // The reply list is discarded; only the success flag and outError reach the caller.
            return CMatrixSubsystem.SynchRequest
                                  (mManagerName, METHOD_GetItem, lParam,
                                   ref outList, ref outError,
                                   CFG_MANAGER_OBJECT_NAME, aTimeOutMs, TPriority.PRIORITY_HIGHEST);
        }

        /// <summary>
        /// Установить значение элемента конфигурации с таймаутом по умолчанию 100 с.
        /// </summary>
        /// <param name="aPath">Путь к элементу</param>
        /// <param name="aValue">Устанавливаемое значение</param>
        /// <param name="outError">ошибки довызова</param>
        /// <returns>true, если запрос выполнен удачно</returns> 
        public bool SetItem(string aPath, string aValue, ref CError outError)
        {
            return SetItem(aPath, aValue, CMatrixSubsystem.DefaultTimeoutMs, ref outError);
        }

        /// <summary>
        /// Удалить элемент конфигурации.
        /// </summary>
        /// <param name="aPath">Путь к элементу</param>
        /// <param name="aIsRemoveItem">Если true, то удаляется сам элемент, 
        /// если false - ветвь, на которую ссылается элемент</param>
        /// <param name="aTimeOutMs">Максимальное время выполнения.
        ///  После истечения этого времени занчение outList / outError не определены.
        /// </param>
        /// <param name="outError">Ошибки вызова</param>
        public bool Remove(string aPath, bool aIsRemoveItem, uint aTimeOutMs, ref CError outError)
        {
            // The flag picks between two server methods: true removes the item itself, false
            // removes the branch the item refers to.
            return CallMethod(aIsRemoveItem ? METHOD_RemoveItem : METHOD_RemoveBranch,
                              aPath, aTimeOutMs, ref outError); 
        }

        /// <summary>
        /// Удалить элемент / ветвь конфигурации с таймаутом по умолчанию 100 с.
        /// </summary>
        /// <param name="aPath">Путь к элементу</param>
        /// <param name="aIsRemoveItem">Если true, то удаляется сам элемент, 
        /// если false - ветвь, на которую ссылается элемент</param>
        public bool Remove(string aPath, bool aIsRemoveItem)
        {
            // Errors are collected into a local and dropped, so this overload reports only success
            // or failure.
            CError outError = null;
            return Remove(aPath, aIsRemoveItem, CMatrixSubsystem.DefaultTimeoutMs, ref outError);
        }

        /// <summary>
        /// Удалить элемент конфигурации с таймаутом по умолчанию 100 с.
        /// </summary>
        /// <param name="aPath">Путь к элементу</param>
        /// <param name="outError">Ошибки вызова</param>
        public bool RemoveItem(string aPath, ref CError outError)
        {
            return Remove(aPath, true, CMatrixSubsystem.DefaultTimeoutMs, ref outError);
        }

        /// <summary>
        /// Удалить элемент конфигурации с таймаутом по умолчанию 100 с.
        /// </summary>
        /// <param name="aPath">Путь к элементу</param>
        public bool RemoveItem(string aPath)
        {
            return Remove(aPath, true);
        }

        /// <summary>
        /// Удалить ветвь конфигурации с таймаутом по умолчанию 100 с.
        /// </summary>
        /// <param name="aPath">Путь к элементу</param>
        /// <param name="outError">Ошибки вызова</param>
        public bool RemoveBranch(string aPath, ref CError outError)
        {
            return Remove(aPath, false, CMatrixSubsystem.DefaultTimeoutMs, ref outError);
        }

        /// <summary>
        /// Удалить ветвь конфигурации с таймаутом по умолчанию 100 с.
        /// </summary>
        /// <param name="aPath">Путь к элементу</param>
        public bool RemoveBranch(string aPath)
        {
            return Remove(aPath, false);
        }


        /// <summary>
        /// Создать ветвь конфигурации.
        /// </summary>
        /// <param name="aPath">Путь к ветви</param>
        /// <param name="aTimeOutMs">Максимальное время выполнения.
        ///  После истечения этого времени занчение outList / outError не определены.
        /// </param>
        /// <param name="outError">Ошибки вызова</param>
        public bool CreateBranch(string aPath, uint aTimeOutMs, ref CError outError)
        {
            // CreateBranch sends only path and root; no value or description is passed.
            return CallMethod(METHOD_CreateBranch,
                              aPath, aTimeOutMs, ref outError);
        }

        /// <summary>
        /// Создать ветвь конфигурации с таймаутом по умолчанию 100 с.
        /// </summary>
        /// <param name="aPath">Путь к элементу</param>
        public bool CreateBranch(string aPath, ref CError outError)
        {
            return CreateBranch(aPath, CMatrixSubsystem.DefaultTimeoutMs, ref outError);
        }

        /// <summary>
        /// Получить описание элемента конфигурации.
        /// </summary>
        /// <param name="aPath">Путь к элементу</param>
        /// <param name="aTimeOutMs">Максимальное время выполнения.
        ///  После истечения этого времени занчение outList / outError не определены.
        /// </param>
        /// <param name="outDesc">Описание</param>
        /// <param name="outError">Ошибки</param>
        /// <returns>true, если запрос выполнен удачно</returns> 
        public bool GetDescriptor(string aPath, uint aTimeOutMs, 
                                  ref string outDesc, ref CError outError)
        {
            CPropertyList lParam = new CBranch();
            lParam.AddPropertyValue(PARAM_Name, aPath);
            lParam.AddPropertyValue(PARAM_Root, CONFIGURATION_BRANCH_NAME);

            CPropertyList lResult = null;

            if (CMatrixSubsystem.SynchRequest
                                  (mManagerName, METHOD_GetDescriptor, lParam,
                                   ref lResult, ref outError,
                                   CFG_MANAGER_OBJECT_NAME, aTimeOutMs, TPriority.PRIORITY_HIGHEST))
            {
                // As in GetItem, the first reply entry is read without checking that one exists.
                outDesc = lResult.GetPosV(0).DC.GetStringValue();
                return true;
            };

            return false;
        }

        /// <summary>
        /// Проверить имена элементов/ветвей конфигурации.
        /// </summary>
        /// <param name="aNames">массив проверяемых имён; "/" - разделитель</param>
        /// <param name="outNameErrors">Массив ошибок по всем элементам aNames. В случае отсутствия 
        /// ошибки по элементу - он не определен.</param>
        /// <param name="aTimeOutMs">Максимальное время выполнения.
        ///  После истечения этого времени занчение outList / outError не определены.
        /// </param>
        /// <param name="outError">Ошибки вызова.</param>
        public bool CheckNames
           (string[] aNames, out CError[] outNameErrors,
            uint aTimeOutMs, ref CError outError)
        {
            // One slot per input name, each starting as an empty CError, so indexes in the reply
            // map straight onto aNames; an empty array sends an empty request.
            outNameErrors = new CError[aNames.Length];

            // format parameter list
            CPropertyList lParam = new CBranch();

            for (int i = 0; i < aNames.Length; i++)
            {
                // Parameters are keyed by the decimal position, for example names ["A","B"] become
                // keys "0" and "1"; the reply uses the same keys.
                lParam.AddPropertyValue(i.ToString(), aNames[i]);
                outNameErrors[i] = new CError();
            };

            CPropertyList lResult = null;

            // request
            if (CMatrixSubsystem.SynchRequest
                                  (mManagerName, METHOD_CheckNames, lParam,
                                   ref lResult, ref outError,
                                   CFG_MANAGER_OBJECT_NAME, aTimeOutMs, TPriority.PRIORITY_HIGHEST))
            {
                // An empty reply means every name passed; only failing names come back.
                if (lResult.Count()>0) // have errors
                {
                    CMatrixSubsystem.Trace("CheckNames: FOUND " + lResult.Count().ToString() + " errors");
                    System.Collections.IDictionaryEnumerator lEnum = lResult.GetEnum();
                    while (lEnum.MoveNext())
                    {
                        // Reply keys are parsed back to positions; a non-numeric key makes
                        // Convert.ToInt32 throw.
                        int lIndex = System.Convert.ToInt32(lEnum.Key);

                        // Out-of-range positions from the server are traced and skipped rather
                        // than indexing outside outNameErrors.
                        if (lIndex < 0 || lIndex >= aNames.Length)
                        {
                            CMatrixSubsystem.Trace("!!! Invalid index "+lIndex.ToString()+" returned from the Server, ignored");
                        }
                        else
                        {
                            string lErrString = ((CPropertyList)(lEnum.Value)).DC.GetStringValue();
                            outNameErrors[lIndex].Error(lErrString);
                            CMatrixSubsystem.Trace("CheckNames: invalid name "+aNames[lIndex]+": "+lErrString);
                        }

                    };
                };

                // true means the request itself succeeded, even when some names were rejected;
                // check outNameErrors per name.
                return true;
            };

            return false;
        }

        /// <summary>
        /// Проверить имена элементов/ветвей конфигурации с таймаутом по умолчанию 100 с.
        /// </summary>
        /// <param name="aNames">массив проверяемых имён; "/" - разделитель</param>
        /// <param name="outNameErrors">Массив ошибок по всем элементам aNames. В случае отсутствия 
        /// ошибки по элементу - он не определен.</param>
        /// <param name="outError">Ошибки вызова</param>
        public bool CheckNames
           (string[] aNames, out CError[] outNameErrors,
            ref CError outError)
        {
            return CheckNames(aNames, out outNameErrors, CMatrixSubsystem.DefaultTimeoutMs, ref outError);
        }


        /// <summary>
        ///  Получить имя компоненты менеджера.
        /// </summary>
        /// <returns>Возвращает имя менеджера - mManagerName</returns>
        public string GetManagerName()
        {
            return mManagerName;
        }

        //
        // Private Section
        // 

        private string mManagerName;

    }; // end of class
}; // end of namespace 
